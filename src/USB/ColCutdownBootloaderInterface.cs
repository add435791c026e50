/*
 * Programs a USB bootloader in 512-byte pages through the base class's packet and report helpers.
 * Each page is streamed as write packets and then committed by a program command at its byte
 * offset. The application is started only after the last page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;

using System.Globalization;

namespace WelroNia.USB
{
    public class ColCutdownBootloaderInterface : UsbBootloaderInterface
    {
        const int _pageSize = 512;

        public ColCutdownBootloaderInterface(BackgroundWorker backgroundWorker, StringBuilder diagnostics)
            : base(backgroundWorker, diagnostics)
        {
        }
    
        protected override UInt16 DeviceId
        {
            get { return 0x7A00; }
        }

        public override void ReprogramFirmware(byte[] firmware)
        {
            // Rounds up to whole pages: 1000 bytes gives 2 pages and a 1024-byte buffer whose tail
            // stays zero.
            int numberOfPages = (firmware.Length + _pageSize - 1) / _pageSize;
            byte[] paddedFirmware = new byte[numberOfPages * _pageSize];
            firmware.CopyTo(paddedFirmware, 0);
            for (int i = 0; i < paddedFirmware.Length; i += _pageSize)
            {
                ReportStatus(string.Format("Writing page @ {0}/{1}", i, paddedFirmware.Length), i, paddedFirmware.Length);
                SendPageData(paddedFirmware, i);
                SendPageProgramCommand(i);
            }
            ReportStatus("Application written", 100, 100);
            JumpToApplication();
        }

        private void SendPageProgramCommand(int pageStart)
        {
            byte[] buffer = new byte[5];
            buffer[0] = (byte)'P';
            // The command is 'P' followed by the page's byte offset as four bytes, in
            // BitConverter's machine byte order.
            BitConverter.GetBytes(pageStart).CopyTo(buffer, 1);
            SendAcknowledgedPacket(buffer);
        }

        public override void RunApplication()
        {
            JumpToApplication();
        }

        private void JumpToApplication()
        {
            SendOutReport(new byte[] { (byte)'G' });
        }

        private void SendPageData(byte[] firmware, int startOffset)
        {
            byte[] buffer = new byte[64];
            buffer[0] = (byte)'W';
            // Each packet carries 60 data bytes after a 3-byte header, so a 512-byte page takes
            // nine packets at offsets 0 to 480, and the last one holds 32 bytes.
            for (int packetStart = 0; packetStart < _pageSize; packetStart += 60)
            {
                // Offset within the page, low byte first.
                buffer[1] = (byte)(packetStart);
                buffer[2] = (byte)(packetStart >> 8);
                int packetSize = Math.Min(60, _pageSize - packetStart);
                Array.Copy(firmware, startOffset + packetStart, buffer, 3, packetSize);
                SendAcknowledgedPacket(buffer);
            }
        }

        public override int ReadVersion()
        {
            // The reply is ASCII hex text, and zero bytes at either end are trimmed before
            // parsing.
            string fwVersion = Encoding.ASCII.GetString(SendAcknowledgedPacket(new byte[] { (byte)'V' })).Trim('\0');
            UInt32 raw_version = UInt32.Parse(fwVersion, NumberStyles.HexNumber);
            if ((raw_version & 0xffffff00) == AtmelFirmwareImage.ApplicationVersionSignature) // starts with "COL"
            {
                // The low byte is the version number, so a low byte of 0x05 returns 5. Any other
                // prefix yields 0.
                return (byte)(raw_version & 0xff);
            }
            else
            {
                return 0;
            }
        }

        public override ImageType DeviceType
        {
            get { return ImageType.ColaXMega; }
        }
    }
}
