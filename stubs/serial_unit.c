/*
 * Stand-in for a unit on a serial port: an Atmel or an ARM unit, played on a pseudo-terminal whose
 * far end is linked to PATH (/dev/ttyUSB0, say), until it is stopped.
 *
 *   serial_unit [-k atmel|arm] [-b build] [-f fpga-version] [-s saved-image] PATH
 *
 * The application runs at 115200 baud and answers CR-ended lines on its diagnostic port: V (the
 * version as the bootloader gives it), F (the FPGA version in hex), J<hex> (a JTAG command, empty
 * reply), j<hex> and k<hex> (a shift: TDO echoes TDI, the bytes after the bit count), BOOT (start
 * the bootloader). The bootloader runs at 115200 (atmel) or 230400 (arm); it sends its banner and
 * waits for a lone B, then takes the commands A (set address), B len F data (write a block),
 * V (version) and E (save what was programmed to the saved-image file and start the application).
 * While the line's speed is not the one the unit is using, the unit neither hears nor answers.
 */
#define _XOPEN_SOURCE 700
#define _DEFAULT_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

enum state { APPLICATION, BOOT_WAIT, BOOTLOADER };

static int master;
static const char *link_path;
static int arm;
static int build = 20;
static int fpga_version = 11;
static const char *saved_image;
static enum state state = APPLICATION;

static char line[1024];
static size_t line_length;
static int lone_b;

static unsigned char command[4 + 65536];
static size_t command_length, command_needed;
static unsigned char *image;
static size_t image_size, image_end, address;

static speed_t unit_speed(void)
{
    return state != APPLICATION && arm ? B230400 : B115200;
}

/* The program sets the far end's speed; on Linux the master reads the same settings. */
static int speed_matches(void)
{
    struct termios settings;
    return tcgetattr(master, &settings) == 0 && cfgetospeed(&settings) == unit_speed();
}

static void send_text(const char *text)
{
    if (speed_matches() && write(master, text, strlen(text)) < 0)
        perror("write");
}

static void start_bootloader(void)
{
    state = BOOT_WAIT;
    send_text(arm ? "ARMCOLB\r" : "COLA\r");
}

static void shift_reply(const char *hex)
{
    char reply[sizeof line + 2] = "";
    size_t length = strlen(hex);
    if (length >= 2)
        strcpy(reply, hex + 2);
    strcat(reply, "\r");
    send_text(reply);
}

static void application_line(void)
{
    char reply[32];
    line[line_length] = 0;
    line_length = 0;
    if (!line[0])
        return;
    if (!strcmp(line, "V")) {
        snprintf(reply, sizeof reply, "434F4C%02X\r", build & 0xFF);
        send_text(reply);
    } else if (!strcmp(line, "F")) {
        snprintf(reply, sizeof reply, "%X\r", fpga_version);
        send_text(reply);
    } else if (line[0] == 'J') {
        send_text("\r");
    } else if (line[0] == 'j' || line[0] == 'k') {
        shift_reply(line + 1);
    } else if (!strcmp(line, "BOOT")) {
        start_bootloader();
    } else {
        send_text("?\r");
    }
}

static void save_image(void)
{
    FILE *file;
    if (!saved_image)
        return;
    file = fopen(saved_image, "wb");
    if (!file || fwrite(image, 1, image_end, file) != image_end || fclose(file))
        perror(saved_image);
}

static void store_block(const unsigned char *data, size_t length)
{
    if (address + length > image_size) {
        image_size = address + length;
        image = realloc(image, image_size);
    }
    memcpy(image + address, data, length);
    address += length;
    if (address > image_end)
        image_end = address;
}

static void bootloader_byte(unsigned char byte)
{
    char reply[16];
    size_t i;

    if (command_length == 0) {
        switch (byte) {
        case 'A': command_needed = arm ? 5 : 3; break;
        case 'B': command_needed = 4; break;
        case 'V':
            snprintf(reply, sizeof reply, "434F4C%02X", build & 0xFF);
            send_text(reply);
            return;
        case 'E':
            save_image();
            image_end = address = 0;
            state = APPLICATION;
            return;
        default:
            send_text("?");
            return;
        }
    }
    command[command_length++] = byte;
    if (command_length < command_needed)
        return;

    if (command[0] == 'B' && command_length == 4) {
        if (command[3] != 'F') {
            command_length = 0;
            send_text("?");
            return;
        }
        command_needed = 4 + (command[1] << 8 | command[2]);
        if (command_length < command_needed)
            return;
    }
    if (command[0] == 'A') {
        address = 0;
        for (i = 1; i < command_length; i++)
            address = address << 8 | command[i];
    } else {
        store_block(command + 4, command_length - 4);
    }
    command_length = 0;
    send_text("\r");
}

static void boot_wait_line(void)
{
    line[line_length] = 0;
    line_length = 0;
    if (!strcmp(line, "BOOT"))
        start_bootloader();
}

static void connect_bootloader(void)
{
    lone_b = 0;
    line_length = 0;
    command_length = 0;
    state = BOOTLOADER;
    send_text("BOOT\r");
}

static void receive(const unsigned char *bytes, size_t count)
{
    size_t i;
    for (i = 0; i < count; i++) {
        unsigned char byte = bytes[i];
        if (state == BOOTLOADER) {
            bootloader_byte(byte);
        } else if (byte == '\r') {
            if (state == APPLICATION)
                application_line();
            else
                boot_wait_line();
        } else if (byte >= 0x20 && line_length < sizeof line - 1) {
            line[line_length++] = byte;
        }
    }
    /* A B that nothing follows at once is the bootloader's connect request, not the start of BOOT. */
    lone_b = state == BOOT_WAIT && line_length == 1 && line[0] == 'B';
}

static void stop(int signal_number)
{
    (void)signal_number;
    unlink(link_path);
    _exit(0);
}

int main(int argc, char **argv)
{
    struct termios settings;
    unsigned char buffer[4096];
    const char *slave_name;
    int option;

    while ((option = getopt(argc, argv, "k:b:f:s:")) != -1) {
        switch (option) {
        case 'k': arm = !strcmp(optarg, "arm"); break;
        case 'b': build = atoi(optarg); break;
        case 'f': fpga_version = atoi(optarg); break;
        case 's': saved_image = optarg; break;
        default: optind = argc + 1;
        }
    }
    if (optind != argc - 1) {
        fprintf(stderr, "usage: %s [-k atmel|arm] [-b build] [-f fpga-version] [-s saved-image] PATH\n", argv[0]);
        return 2;
    }
    link_path = argv[optind];

    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master) || !(slave_name = ptsname(master))) {
        perror("pseudo-terminal");
        return 1;
    }
    /* Holding the far end open keeps the master readable while the program has the port closed. */
    if (open(slave_name, O_RDWR | O_NOCTTY) < 0 || tcgetattr(master, &settings)) {
        perror(slave_name);
        return 1;
    }
    cfmakeraw(&settings);
    cfsetspeed(&settings, B115200);
    tcsetattr(master, TCSANOW, &settings);

    signal(SIGTERM, stop);
    signal(SIGINT, stop);
    unlink(link_path);
    if (symlink(slave_name, link_path)) {
        perror(link_path);
        return 1;
    }
    printf("%s unit, build %d, FPGA %d, on %s\n", arm ? "arm" : "atmel", build, fpga_version, link_path);
    fflush(stdout);

    for (;;) {
        struct pollfd readable = { master, POLLIN, 0 };
        int ready = poll(&readable, 1, lone_b ? 100 : -1);
        ssize_t count;
        if (ready == 0) {
            connect_bootloader();
            continue;
        }
        if (ready < 0) {
            if (errno == EINTR)
                continue;
            perror("poll");
            stop(0);
        }
        count = read(master, buffer, sizeof buffer);
        if (count < 0) {
            if (errno == EINTR || errno == EAGAIN)
                continue;
            perror("read");
            stop(0);
        }
        if (speed_matches())
            receive(buffer, (size_t)count);
    }
}
