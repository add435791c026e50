/*
 * Drives a USB HID bootloader over the acknowledged-packet and out-report transport of
 * UsbBootloaderInterface, using single-letter command packets. ReprogramFirmware pads the image to
 * whole pages and switches on flash boot with 'N'. For each page it sends the data in 'W' chunks,
 * commits it with 'P' and reads it back with 'R' to compare, and at the end 'G' starts the
 * application. _pageSize governs alignment, chunking and verification, and it can be replaced from
 * the device's 'F' reply.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace WelroNia.USB
{
    public class SamE70BootloaderInterface : UsbBootloaderInterface
    {
        /// <summary>
        /// ReadFlashInfo overwrites this from the device, so all page arithmetic below reads the
        /// field rather than a constant.
        /// </summary>
        int _pageSize = 512;

        public SamE70BootloaderInterface(BackgroundWorker backgroundWorker, StringBuilder diagnostics) : base(backgroundWorker, diagnostics)
        { }

        /// <summary>
        /// Product ID that the base class matches, under vendor ID 0x1125, when it looks for the
        /// device.
        /// </summary>
        protected override ushort DeviceId { get { return 0x7a01; } }

        public override void ReprogramFirmware(byte[] firmware)
        {
            // Rounds up to whole pages and leaves the padding zero; a 1000-byte image with
            // 512-byte pages gives (1000 + 511) / 512 = 2 pages, so 1024 bytes are sent.
            int totalLength = (firmware.Length + _pageSize - 1) / _pageSize * _pageSize;
            var firmwareAligned = new byte[totalLength];
            firmware.CopyTo(firmwareAligned, 0);

            // First - enable flashboot mode
            EnableFlashBoot();

            for (int pageStart = 0; pageStart < firmwareAligned.Length; pageStart += _pageSize)
            {
                ReportStatus(string.Format("Writing page @ {0}/{1}", pageStart, firmwareAligned.Length), pageStart, firmwareAligned.Length);

                SendPageData(firmwareAligned, pageStart);
                SendPageProgramCommand(pageStart);

                const int numAttempts = 2;

                for (int attemptPageWrite = 0; attemptPageWrite < numAttempts; attemptPageWrite++)
                {
                    bool lastAttempt = (attemptPageWrite == numAttempts - 1);

                    if (VerifyPage(firmwareAligned, pageStart, lastAttempt))
                        break;

                    // After the second failed read-back the method returns without reporting
                    // 'Application written' or sending 'G', leaving the device in the bootloader.
                    if (lastAttempt)
                        return;

                    Thread.Sleep(10);
                }
            }

            ReportStatus("Application written", 100, 100);

            JumpToApplication();
        }

        void SendPageProgramCommand(int pageStart)
        {
            var cmd = new byte[5];
            cmd[0] = (byte)'P';

            BitConverter.GetBytes(pageStart).CopyTo(cmd, 1);
            SendAcknowledgedPacket(cmd);
        }

        void JumpToApplication()
        {
            SendOutReport(new byte[] { (byte)'G' });
        }

        void EnableFlashBoot()
        {
            SendOutReport(new byte[] { (byte)'N' });
        }

        /// <summary>
        /// Sends each 64-byte packet as 'W', the offset within the page as two little-endian bytes,
        /// then up to 60 data bytes from index 3. A 512-byte page takes 9 packets, at offsets 0,
        /// 60, up to 480, and the last carries 32 bytes.
        /// </summary>
        void SendPageData(byte[] firmware, int startOffset)
        {
            const int payloadPerPacket = 60;
            var packet = new byte[payloadPerPacket + 4];
            packet[0] = (byte)'W';

            for (int offset = 0; offset < _pageSize; offset += payloadPerPacket)
            {
                packet[1] = (byte)offset;
                packet[2] = (byte)(offset >> 8);

                int len = Math.Min(payloadPerPacket, _pageSize - offset);

                Array.Copy(firmware, startOffset + offset, packet, 3, len);
                SendAcknowledgedPacket(packet);
            }
        }

        /// <summary>
        /// Reads the page back in 64-byte blocks, one 'R' request per block carrying the absolute
        /// flash offset. A mismatch ends the scan after the current block, and that block's
        /// mismatching bytes are reported only when lastAttempt is set.
        /// </summary>
        bool VerifyPage(byte[] firmware, int startOffset, bool lastAttempt)
        {
            var cmd = new byte[5];
            cmd[0] = (byte)'R';

            bool mismatch = false;

            for (int offset = 0; offset < _pageSize && !mismatch; offset += 64)
            {
                BitConverter.GetBytes(startOffset + offset).CopyTo(cmd, 1);
                byte[] result = SendAcknowledgedPacket(cmd);

                for (int j = 0; j < result.Length; j++)
                {
                    byte actual = result[j];
                    int fwOffset = startOffset + offset + j;
                    byte expected = firmware[fwOffset];

                    if (actual != expected)
                    {
                        if (lastAttempt)
                            ReportStatus(string.Format("Verification error at 0x{0:x} - read 0x{1:x2}, expected 0x{2:x2}",
                                                            fwOffset, actual, expected));

                        mismatch = true;
                    }
                }
            }

            return !mismatch;
        }

        public override void RunApplication()
        {
            throw new NotSupportedException();
        }

        public override int ReadVersion()
        {
            byte[] verData = SendAcknowledgedPacket(new byte[] { (byte)'V' });
            // The reply is ASCII hex padded with NUL bytes, so after trimming 'A3' parses to 163;
            // non-hex text makes uint.Parse throw a FormatException.
            string str = Encoding.ASCII.GetString(verData).Trim('\0');
            UInt32 ver = uint.Parse(str, NumberStyles.HexNumber);
            return (int)ver;
        }

        void ReadFlashInfo()
        {
            byte[] response = SendCommand('F');

            uint totalSize = BitConverter.ToUInt32(response, 0);
            uint signatureAddress = BitConverter.ToUInt32(response, 4);
            _pageSize = BitConverter.ToInt32(response, 8);
        }

        byte[] SendCommand(char command)
        {
            return SendAcknowledgedPacket(new byte[] { (byte)command });
        }

        public override ImageType DeviceType
        {
            get { return ImageType.IpOdu; }
        }
    }
}
