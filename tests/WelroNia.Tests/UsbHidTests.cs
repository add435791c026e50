/*
 * Tests run the USB HID code against boards listed in the WELRONIA_HID_UNITS variable as
 * comma-separated PID:build pairs. Each test calls Attach first, because the variable is
 * process-wide and keeps whatever the test before it set. The tests cover the diagnostics text, a
 * full reprogram through the form, version reads after an unanswered command, and the messages
 * given when no board is found.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using WelroNia.USB;
using Xunit;

namespace WelroNia.Tests
{
    /// <summary>
    /// The boards are the stand-in's, attached through WELRONIA_HID_UNITS (PID:build).
    /// </summary>
    public class UsbHidTests
    {
        /// <summary>
        /// An empty or missing entry is not handled here; every test passes at least one pair.
        /// </summary>
        static void Attach(string boards)
        {
            Environment.SetEnvironmentVariable("WELRONIA_HID_UNITS", boards);
        }

        [Fact]
        public void UsbCheck_ListsEachBoardWithItsIds()
        {
            // The two boards are numbered 0 and 1, and the scan ends with a failed lookup at index
            // 2, one past the last board.
            Attach("7A00:5,7A01:3");
            string diagnostics = HidHelpers.GetHidDiagnostics();
            Assert.Contains("Device 0: found device with path 'hid-stub/0'", diagnostics);
            Assert.Contains("Device 0: VendorID: 0x1125, ProductID: 0x7A00", diagnostics);
            Assert.Contains("Device 1: VendorID: 0x1125, ProductID: 0x7A01", diagnostics);
            Assert.Contains("Device 2: SetupDiEnumDeviceInterfaces failed - completing scan", diagnostics);
        }

        /// <summary>
        /// The second case lists an unrelated product ID first, so the search has to skip it to
        /// reach the 7A01 board.
        /// </summary>
        [Theory]
        [InlineData("7A00:5")]
        [InlineData("1234:1,7A01:3")]
        public void SoftwareUpdate_WritesEveryPageOfAnOlderBoard(string boards)
        {
            Attach(boards);
            using (var form = Updater.Open())
            {
                // "USB" is passed as the port name, the same entry the port list offers after the
                // serial ports.
                Updater.Run(form, "ConnectAndReprogram", "USB");

                Assert.Equal("Application written", Updater.Control<TextBox>(form, "statusText").Text);
            }
        }

        [Fact]
        public void VersionCheck_ReadsTheBoardsBuild_AlsoAfterACommandThatGotNoReply()
        {
            Attach("7A00:23");
            using (var form = Updater.Open())
            using (var board = (UsbBootloaderInterface)Updater.Run(form, "FindUsbDevice", new StringBuilder()))
            {
                Assert.Equal(23, board.ReadVersion());

                // The cutdown board doesn't answer R; the read left waiting for it must not take the next reply.
                Assert.Throws<DeviceCommsException>(() => board.SendAcknowledgedPacket(new[] { (byte)'R' }));
                Assert.Equal(23, board.ReadVersion());
            }
        }

        [Fact]
        public void SoftwareUpdate_WithNoBoard_SaysSo()
        {
            // Only a device of another make, as a PC always has some HID device.
            Attach("1234:1");
            using (var form = Updater.Open())
            {
                Updater.Run(form, "ConnectAndReprogram", "USB");

                // The text names the clipboard because the diagnostics are put there when the
                // search fails.
                Assert.Equal("Didn't find USB device (diagnostics on clipboard)", Updater.Control<TextBox>(form, "statusText").Text);
            }

            // A board built on a null device must make TryConnectToBootloader return false within
            // the one-second timeout. WorkerReportsProgress is set so that any progress report
            // from the method doesn't make BackgroundWorker throw.
            using (var board = new ColCutdownBootloaderInterface(null, new StringBuilder()))
            {
                Assert.False(board.TryConnectToBootloader(TimeSpan.FromSeconds(1), new BackgroundWorker { WorkerReportsProgress = true }));
            }
        }
    }
}
