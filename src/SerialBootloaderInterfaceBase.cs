using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO.Ports;

namespace WelroNia
{
  /// <summary>
    /// This class manages the state of a connection to a bootloader interface device, 
    /// and provides methods for reprogramming the device
    /// </summary>
    public abstract class SerialBootloaderInterfaceBase : IBootloaderInterface, IDisposable
    {
        #region Private members
        private readonly int _blockLength;
        private readonly BackgroundWorker _backgroundWorker;
        protected readonly SerialPort _port;
        #endregion

        #region Constructors
        protected SerialBootloaderInterfaceBase(string portName, BackgroundWorker worker, int baudRate, int blockLength)
        {
            _backgroundWorker = worker;
            _blockLength = blockLength;
            _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            _port.Encoding = Encoding.ASCII;
            // ReadLine splits on a carriage return, which is what the device uses to end its
            // lines.
            _port.NewLine = "\r";  //used for ReadLine method
            _port.ReadTimeout = 1000;    //ms
            _port.Open();           //may throw InvalidOperationException(already open) or IoException (not available)
        }
        #endregion

        #region Status reporting
        protected void ReportStatus(string newStatus)
        {
            ReportStatus(newStatus, 0, 1);
        }

        private void ReportStatus(string newStatus, int position, int length)
        {
            if (_backgroundWorker != null)
                _backgroundWorker.ReportProgress(100 * position / length, newStatus);
        }
        #endregion

        #region IDisposable's Dispose to free the serial port
        public void Dispose()
        {
            _port.Dispose();
        }
        #endregion


        #region Public methods and properties


        /// <summary>
        /// Connect to the bootloader interface, with a specified timeout
        /// </summary>
        /// <returns>false if connection failed</returns>
        public bool TryConnectToBootloader(TimeSpan timeout, BackgroundWorker backgroundWorker)
        {
            DateTime timeoutTime = DateTime.UtcNow.Add(timeout);
            bool connectionRequestSent = false;

            // Restores the one-second read timeout, because SendCommand may have changed it.
            _port.ReadTimeout = 1000;
            ClearComms();

            // A device left in the bootloader answers '?' and needs no BOOT handshake.
            if (AlreadyInBootloader()) return true;

            //we don't run the bootloader directly, but the bootloader loader 
            _port.Write("\rBOOT\r");
            //sync with the bootloader 
            int attemptCount = 0;
            while (DateTime.UtcNow < timeoutTime)
            {
                //if starting up, we expect to get 2X COLA, and finally Boot
                backgroundWorker.ReportProgress(0, String.Format("Connecting to bootloader {0}...", attemptCount++));
                try
                {
                    string line = _port.ReadLine();

                    // Sends 'B' once, on the first COLA or ARMCOLB banner. After that, only a
                    // "BOOT" line completes the connection.
                    if (!connectionRequestSent)
                    {
                        if (line == "COLA")
                        {
                            Debug.Print("Bootloader detected");
                            _port.Write("B");
                            connectionRequestSent = true;
                        }
                        else if (line == "ARMCOLB")
                        {
                            Debug.Print("Arm Bootloader detected");
                            _port.Write("B");
                            connectionRequestSent = true;
                        }
                    }
                    else if (line == "BOOT")
                    {
                        ReportStatus("Connected OK");
                        //small delay, to allow the system to switch to
                        //run the -actual- bootloader functions
                        Thread.Sleep(250);
                        return true;
                    }
                }
                catch (TimeoutException)
                {
                }
            }
            ReportStatus("Connection failed");
            return false;
        }
        #endregion

        //we get across a condition where the port is not responding,
        //because a previous session failed and we were left in a bootloader run state
        protected void ClearComms()
        {
            //send enough buffer to clear an partially received buffer,
            //then attempt to escape
            byte[] clearingBytes = new byte[_blockLength + 32];
            // Zero bytes sized at one block plus 32 fill any partial block the device is waiting
            // on, so its pending write completes.
            _port.Write(clearingBytes, 0, clearingBytes.Length);
            //now force a new connection, to clear being out of sync
            _port.Write("\r\r\r\r\r\r\r");
            //should now bring us to a command response
            Thread.Sleep(250);
            // Discards whatever the device echoed during clearing, so that later reads see only
            // fresh responses.
            _port.DiscardInBuffer(); 
        }

        private bool AlreadyInBootloader()
        {
            ClearComms();
            try
            {
                _port.Write("\r");
                char response = (char)_port.ReadChar();
                return response == '?';
            }
            catch (TimeoutException)
            {
                return false;
            } 
        }

        /// <summary>
        /// Overwrite the current firmware with a new image
        /// </summary>
        public void ReprogramFirmware(byte[] firmware)
        {
            // Writing always starts from address zero. If the device rejects it, nothing is
            // written.
            if (!SetAddress(0)) return;
            //adjust the firmware to be a multiple of writeblock 
            byte[] paddedFirmware = new byte[_blockLength * (1 + (firmware.Length - 1) / _blockLength)];
            firmware.CopyTo(paddedFirmware, 0);

            for (int i = 0; i < paddedFirmware.Length; i += _blockLength)
            {
                ReportStatus(String.Format("Writing block @ {0}/{1}", i, paddedFirmware.Length), i, paddedFirmware.Length);
                if (!WriteBlock(paddedFirmware, i))
                {
                    ReportStatus(String.Format("Block write failed @ {0}", i));
                    // Stops on the first failed block; the application is then not started.
                    return;
                }
            }
            RunApplication();
            //indicate 100% completion
            ReportStatus("Programming complete", 1, 1);
        }

        #region Command methods

        private bool WriteBlock(byte[] image, int sourceOffset)
        {
            //serial interface, send the bytes in big endian (wire) order
            byte[] message = new byte[_blockLength + 4];
            message[0] = (byte)'B';
            // The block length is sent big-endian: 256 becomes 0x01, 0x00.
            message[1] = (byte)(_blockLength >> 8);    //BytesInBlock
            message[2] = (byte)(_blockLength & 0xff);
            message[3] = (byte)'F';
            Array.Copy(image, sourceOffset, message, 4, _blockLength);
            // The first block gets 15 seconds instead of 5.
            return SendCommand(message, TimeSpan.FromSeconds(sourceOffset == 0 ? 15 : 5));
        }

        private bool SendCommand(string command, TimeSpan timeout)
        {
            return SendCommand(Encoding.ASCII.GetBytes(command), timeout);
        }

        /// <summary>
        /// Success is only a carriage return (13). Any other byte is reported as an error code, and
        /// a timeout throws TimeoutException.
        /// </summary>
        protected bool SendCommand(byte[] command, TimeSpan timeout)
        {
            _port.ReadTimeout = (int)timeout.TotalMilliseconds;
            _port.DiscardInBuffer();
            _port.Write(command, 0, command.Length);
            int response = _port.ReadChar();
            if (response == 13) return true;
            ReportStatus(String.Format("Received error 0x{0:x2} from device after sending {1}", response, BitConverter.ToString(command)));
            return false;
        }

        /// <summary>
        /// Tell the bootloader to run the actual application, which comes either from the user Flash 
        /// or, if that is zeroed, the high flash image.
        /// </summary>
        public void RunApplication()
        {
            _port.Write("E");           //note - doesn't expect any response.
        }
        #endregion

        #region Version methods
        /// <summary>
        /// Check the existing firmware revision, and if we're going back (or the same as) the
        /// device's current firmware, ask the user to confirm
        /// </summary>
        /// <param name="newFirmwareBuildNumber"></param>
        /// <returns>whether the device installer should continue, having confirmed with the user</returns>
        public bool DeviceShouldbeUpdated(int newFirmwareBuildNumber)
        {
            int currentBuildNumber = ReadVersion();
            // Only a strictly newer build proceeds without asking; the same or an older build
            // needs the user's Yes.
            if (currentBuildNumber < newFirmwareBuildNumber) return true;
            if (MessageBox.Show(String.Format("This unit already has firmware version {0} - do you want to force an update anyway?",
                currentBuildNumber), "Version Check", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                return true;
            return false;
        }

        /// <summary>
        /// Read the build number of the existing firmware.
        /// </summary>
        public int ReadVersion()
        {
            _port.ReadTimeout = 1000;
            _port.DiscardInBuffer();
            ClearComms();
            _port.Write("V");
            //expect a list of up to 8 hex characters, from MSB to LSB
            List<char> chars = new List<char>();
            // Reads exactly eight characters and waits for no terminator. A read timeout throws,
            // and non-hex text makes the parse throw.
            while (chars.Count < 8){
                chars.Add((char)_port.ReadChar());
            }
            uint version = uint.Parse(new string(chars.ToArray()), System.Globalization.NumberStyles.HexNumber);
            // Without the "COL" signature in the top 24 bits, the version counts as 0, so any
            // image with a build number above 0 is treated as newer.
            if ((version & 0xffffff00) != AtmelFirmwareImage.ApplicationVersionSignature) //'COL.'
                return 0;
            // Keeps only the low byte, so build numbers range from 0 to 255.
            return (byte)(version & 0xff); //slice off the top byte
        }
        #endregion

        protected abstract bool SetAddress(byte address);
        public abstract ImageType DeviceType { get; }
    }
}
