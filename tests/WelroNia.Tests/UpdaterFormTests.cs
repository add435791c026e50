/*
 * Tests drive the updater window through Updater.Open, fetch its named controls with
 * Updater.Control and call its members by name with Updater.Run. They check the list of built-in
 * images in the status box, the replacement of those images by a Cola.rom file in the working
 * directory, the port list and the port saved on close, and Escape handling.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WelroNia.Tests
{
    public class UpdaterFormTests
    {
        [Fact]
        public void Start_ListsTheBuiltInImages()
        {
            using (var form = Updater.Open())
            {
                Assert.Equal(new[]
                {
                    "CCCAM/CCIDU - Software v42, FPGA v12",
                    "CCCAM-RXSM - Software v17",
                    "CCIDU-E(E/L) - Software v120",
                    "IP-ODU - Software v51"
                }, Updater.Control<TextBox>(form, "statusText").Lines);
            }
        }

        [Fact]
        public void ColaRomFile_ReplacesBothAtmelImages_AndOneWithoutSignatureIsRefused()
        {
            // A fresh folder for each run keeps a Cola.rom left by another run from being read.
            string folder = Path.Combine(Path.GetTempPath(), "welronia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The current directory is process-wide, so it is put back in the finally block before
            // the folder is deleted, or other tests would run in a deleted folder.
            string startFolder = Environment.CurrentDirectory;
            try
            {
                // The form and the image classes open Cola.rom by relative path, so they find the
                // file written here.
                Environment.CurrentDirectory = folder;
                File.WriteAllText("Cola.rom", "46:4C63\n47:434F\n");
                using (var form = Updater.Open())
                {
                    string[] lines = Updater.Control<TextBox>(form, "statusText").Lines;
                    Assert.Equal("CCCAM/CCIDU - Software v99, FPGA v12", lines[0]);
                    Assert.Equal("CCCAM-RXSM - Software v99", lines[1]);
                }
                // The same file is read again after the form is disposed and gives the build shown
                // on both Atmel lines.
                Assert.Equal(99, new FirmwareImage("Cola.rom").BuildNumber);

                // Only the second line changes, and that alone makes the file be refused.
                File.WriteAllText("Cola.rom", "46:4C63\n47:4F4C\n");
                Assert.Throws<InvalidOperationException>(() => new AtmelFirmwareImage("Cola.rom"));
            }
            finally
            {
                Environment.CurrentDirectory = startFolder;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void PortList_OffersSerialPortsThenUsb_AndTheChoiceIsSavedOnClose()
        {
            // Saving an empty port first means the later check can only pass if closing the form
            // stored the choice.
            Properties.Settings.Default.ComPort = "";
            Properties.Settings.Default.Save();
            var form = Updater.Open();
            var ports = Updater.Control<ComboBox>(form, "portCombo");
            // The order counts: the system's serial port names come first, and USB is always last.
            Assert.Equal(SerialPort.GetPortNames().Concat(new[] { "USB" }), ports.Items.Cast<string>());

            ports.SelectedItem = "USB";
            form.Close();
            // Reload drops the values held in memory and reads the stored ones back.
            Properties.Settings.Default.Reload();
            Assert.Equal("USB", Properties.Settings.Default.ComPort);
        }

        [Fact]
        public void Escape_ClosesTheWindow()
        {
            var form = Updater.Open();
            var message = new Message();
            // ProcessCmdKey is called directly with Escape, so no real key press is needed.
            Updater.Run(form, "ProcessCmdKey", message, Keys.Escape);
            Assert.True(form.IsDisposed);
        }
    }
}
