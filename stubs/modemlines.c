/*
 * Stand-in for a UART's modem lines, loaded with LD_PRELOAD. Mono's SerialPort reads and sets them
 * with TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC, which a pseudo-terminal refuses with ENOTTY. On a
 * pseudo-terminal this answers those four by keeping the line state itself; every other call goes
 * through to the C library's ioctl.
 *
 *   gcc -shared -fPIC -O2 -o stubs/bin/modemlines.so stubs/modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

#define MAX_FDS 4096

static int line_state[MAX_FDS];

/* Unix98 pseudo-terminal slaves have majors 136 to 143. */
static int is_pseudo_terminal(int fd)
{
    struct stat st;
    return fd >= 0 && fd < MAX_FDS && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && is_pseudo_terminal(fd)) {
        int *bits = arg;
        switch (request) {
        case TIOCMGET: *bits = line_state[fd]; break;
        case TIOCMSET: line_state[fd] = *bits; break;
        case TIOCMBIS: line_state[fd] |= *bits; break;
        case TIOCMBIC: line_state[fd] &= ~*bits; break;
        }
        return 0;
    }
    return real_ioctl(fd, request, arg);
}
