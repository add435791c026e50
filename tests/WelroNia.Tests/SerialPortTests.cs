using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using WelroNia.FPGA;
using Xunit;

namespace WelroNia.Tests
{
    /// <summary>
    /// Needs the modem-line library from stubs/ preloaded, as the README's test command does.
    /// </summary>
    public class SerialPortTests
    {
        static byte[] PaddedToBlocks(byte[] image, int blockLength)
        {
            var padded = new byte[(image.Length + blockLength - 1) / blockLength * blockLength];
            image.CopyTo(padded, 0);
            return padded;
        }

        [Fact]
        public void SoftwareUpdate_WritesTheColaImageIntoAnOlderAtmelUnit_OnATypedPort()
        {
            using (var unit = new SerialUnit("atmel", 20, 11))
            using (var form = Updater.Open())
            {
                Updater.TypePort(form, unit.Port);
                Updater.Click(form, "connectButton");

                Assert.Equal("Programming complete", Updater.Control<TextBox>(form, "statusText").Text);
                byte[] expected = PaddedToBlocks(new AtmelFirmwareImage(ImageType.Cola).FirmwareBytes, 256);
                Assert.Equal(expected, unit.WaitForSavedImage(expected.Length));
            }
        }

        [Fact]
        public void SoftwareUpdate_FallsBackToTheArmBootloader()
        {
            using (var unit = new SerialUnit("arm", 100, 11))
            using (var form = Updater.Open())
            {
                Updater.Run(form, "ConnectAndReprogram", unit.Port);

                byte[] expected = PaddedToBlocks(new ArmFirmwareImage().FirmwareBytes, 512);
                Assert.Equal(expected, unit.WaitForSavedImage(expected.Length));
            }
        }

        [Fact]
        public void VersionCheck_ShowsTheUnitsSoftwareAndFpgaVersions_OnATypedPort()
        {
            using (var unit = new SerialUnit("atmel", 33, 9))
            using (var form = Updater.Open())
            {
                Updater.TypePort(form, unit.Port);
                var messages = Updater.AnswerMessageBoxes(() => Updater.Control<Button>(form, "versionCheckButton").PerformClick());

                Assert.Equal(new[] { "Software v33, vFPGA 9" }, messages);
            }
        }

        [Fact]
        public void FpgaUpdate_PlaysTheBuiltInConfigurationToItsEnd()
        {
            using (var unit = new SerialUnit("atmel", 30, 5))
            using (var form = Updater.Open())
            {
                Updater.Run(form, "DoFpgaUpdate", unit.Port);

                Assert.Equal("FPGA Complete - 119/119", Updater.Control<TextBox>(form, "statusText").Text);
                Assert.Equal(100, Updater.Control<ProgressBar>(form, "progressBar").Value);
            }
        }

        /// <summary>
        /// Counts the shifts that reach the unit.
        /// </summary>
        class CountingPort : ICommandInterface
        {
            readonly ICommandInterface _port;
            public readonly List<string> Commands = new List<string>();

            public CountingPort(ICommandInterface port)
            {
                _port = port;
            }

            public string SendAsciiCommand(string command)
            {
                Commands.Add(command);
                return _port.SendAsciiCommand(command);
            }
        }

        [Fact]
        public void Xsvf_WhoseTdoNeverMatches_FailsAfterItsRetries()
        {
            byte[] xsvf =
            {
                0x07, 0x01,                  // XREPEAT 1
                0x08, 0x00, 0x00, 0x00, 0x08, // XSDRSIZE 8
                0x09, 0x55, 0xAA,            // XSDRTDO 0x55, expecting 0xAA
                0x00                         // XCOMPLETE
            };
            using (var unit = new SerialUnit("atmel", 30, 5))
            using (var port = new DiagnosticPortInterface(unit.Port))
            {
                var counting = new CountingPort(port);
                Assert.Throws<JTagException>(() => new XSVFReader(counting).ProcessXsvfFile(xsvf));
                Assert.Equal(2, counting.Commands.Count(command => command == "k0855"));
            }
        }

        [Fact]
        public void TdoMask_IgnoresOnlyItsZeroBits()
        {
            Assert.True(XSVFReader.MaskedArraysMatch(new byte[] { 0x0F }, new byte[] { 0x1F }, new byte[] { 0xEF }));
            Assert.False(XSVFReader.MaskedArraysMatch(new byte[] { 0x0F }, new byte[] { 0x1F }, new byte[] { 0xFF }));
        }
    }
}
