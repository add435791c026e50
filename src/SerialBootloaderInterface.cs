/*
 * Drives a device's serial bootloader at 115200 baud, with commands and replies ending in carriage
 * return: it connects, reads a version, writes a firmware image in fixed 256-byte blocks and then
 * starts the application. The single port opened in the constructor is shared by every method.
 * Methods change the port's read timeout, so each public entry point sets the timeout it needs
 * before reading. Progress and status text go out through the BackgroundWorker given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace WelroNia
{
    public class SerialBootloaderInterface : IBootloaderInterface,IDisposable
    {
        /// <summary>
        /// Every block write carries exactly this many bytes, and images are padded up to a
        /// multiple of it.
        /// </summary>
        private const int _blockLength = 256;
        /// <summary>
        /// May be null, in which case ReportStatus drops its messages.
        /// </summary>
        private readonly BackgroundWorker _backgroundWorker;
        private readonly SerialPort _port;

        public SerialBootloaderInterface(string portName,BackgroundWorker worker)
        {
            _backgroundWorker = worker;
            _port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            _port.Encoding = Encoding.ASCII;
            // ReadLine splits device replies on carriage return.
            _port.NewLine = "\r";
            _port.ReadTimeout = 1000;
            _port.Open();
        }

        public void Dispose()
        {
            _port.Dispose();
        }

        private void ReportStatus(string newStatus)
        {
            ReportStatus(newStatus, 0, 1);
        }

        private void ReportStatus(string newStatus,int position,int length)
        {
            // Integer percentage: position 512 of length 1024 reports 50. The one-argument
            // overload passes 0 of 1, so it reports 0.
            if (_backgroundWorker != null) {_backgroundWorker.ReportProgress(100 * position / length, newStatus);}
        }

        /// <summary>
        /// If the device already gives its prompt, this succeeds at once. Otherwise it sends BOOT,
        /// waits for a "COLA" line, answers "B", then waits for a "BOOT" line. A read that times
        /// out after one second is ignored until the overall timeout passes.
        /// </summary>
        public bool TryConnectToBootloader(TimeSpan timeout, BackgroundWorker backgroundWorker)
        {
            var timeoutTime = DateTime.UtcNow.Add(timeout);
            var entering = false;
            _port.ReadTimeout = 1000;
            ClearComms();

            if (AlreadyInBootloader())
            {
                return true;
            }


            _port.Write("\rBOOT\r");

            var i = 0;
            while (DateTime.UtcNow < timeoutTime)
            {
                backgroundWorker.ReportProgress(0, string.Format("Connecting to bootloader {0}...",i++));
                try
                {
                    var line = _port.ReadLine();
                    // The entering flag enforces order, so a "BOOT" line that arrives before
                    // "COLA" is ignored.
                    if (!entering && line == "COLA")
                    {
                        Debug.Print("Bootloader detected");
                        _port.Write("B");
                        entering = true;
                    }
                    else if (entering && line == "BOOT")
                    {
                        ReportStatus("Connected OK");
                        Thread.Sleep(250);
                        return true;
                    }
                }
                catch (TimeoutException)
                {
                    // do nothing. just try continue trying until the timeout.
                }

            }
            ReportStatus("Connection failed");
            return false;
        }

        private void ClearComms()
        {
            // The pause lets replies to these carriage returns arrive, and then they are discarded
            // so later reads see only fresh data.
            _port.Write("\r\r\r\r\r\r\r");
            Thread.Sleep(250);
            _port.DiscardInBuffer();
        }

        private bool AlreadyInBootloader()
        {
            try
            {
                _port.Write("\r");
                // Any character other than '?' gives false, and so does no reply within the read
                // timeout.
                return ((char) _port.ReadChar() == '?');
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        public void ReprogramFirmware(byte[] firmware)
        {
            var sendTimeout = TimeSpan.FromSeconds(2);
            // The write address is set to zero before any block is sent.
            if (!SendCommand(new byte[] { (byte)'A', 0, 0 }, sendTimeout))
            {
                ReportStatus("Address set error");
                return;
            }

            // Rounds up to whole blocks with zero fill: a length of 600 gives 1+599/256 = 3
            // blocks, or 768 bytes. A length of 0 gives one block, because -1/256 truncates to 0.
            var paddedFirmware =new byte[_blockLength*(1+(firmware.Length-1)/_blockLength)];
            firmware.CopyTo(paddedFirmware,0);
            // Blocks go out in ascending order, and the first failure returns without starting the
            // application.
            for (var address = 0; address < paddedFirmware.Length; address += _blockLength)
            {
                ReportStatus(string.Format("Writing block @ {0}/{1}", address, paddedFirmware.Length),address,paddedFirmware.Length);
                if (!WriteBlock(paddedFirmware, address))
                {
                    ReportStatus(string.Format("Block write failed @ {0}", address));
                    return;
                }
            }

            RunApplication();
            ReportStatus("Programming complete", 1, 1);
        }

        public void RunApplication()
        {
            _port.Write("E");
        }

        private bool WriteBlock(byte[] image, int sourceOffset)
        {
            // A fixed 4-byte header followed by one 256-byte block.
            var buffer = new byte[260];
            buffer[0] = (byte)'B';
            buffer[1] = 1;
            buffer[2] = 0;
            buffer[3] = (byte)'F';
            Array.Copy(image, sourceOffset, buffer, 4, _blockLength);


            return SendCommand(buffer, TimeSpan.FromSeconds(5));

        }

        private bool SendCommand(string command,TimeSpan timeout)
        {
            return SendCommand(Encoding.ASCII.GetBytes(command),timeout);
        }

        private bool SendCommand(byte[] command,TimeSpan timeout)
        {
            // This timeout stays set after the call returns. If ReadChar gets no reply it throws a
            // TimeoutException, which is not caught here.
            _port.ReadTimeout = (int)timeout.TotalMilliseconds;
            _port.DiscardInBuffer();
            _port.Write(command, 0, command.Length);
            var result = _port.ReadChar();
            // Only a carriage return counts as success. Any other byte is reported in hex together
            // with the bytes that were sent.
            if (result == '\r')
            {
                return true;
            }
            ReportStatus(string.Format("Received error 0x{0:x2} from device after sending {1}", result, BitConverter.ToString(command)));
            return false;
        }

        public int ReadVersion()
        {
            _port.ReadTimeout = 1000;
            _port.DiscardInBuffer();
            ClearComms();
            _port.Write("V");
            var chars = new List<char>();
            // Exactly eight characters are read and parsed as hex, and anything non-hex makes
            // uint.Parse throw.
            while (chars.Count < 8)
            {
                chars.Add((char)_port.ReadChar());
            }

            var version = uint.Parse(new string(chars.ToArray()), NumberStyles.HexNumber);

            // The upper three bytes must match the signature, and the low byte is the version; for
            // example, signature plus 0x05 returns 5.
            if ((version & 0xFFFFFF00) != AtmelFirmwareImage.ApplicationVersionSignature)  // "COL"
            {
                return 0;
            }

            return (byte)(version & 0xFF);
        }

        public ImageType DeviceType
        {
            // Fixed, whatever the device replies.
            get { return ImageType.Cola; }
        }
    }
}
