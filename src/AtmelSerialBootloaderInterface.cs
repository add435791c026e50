using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO.Ports;

namespace WelroNia
{
    /// <summary>
    /// This class manages the state of a connection to a bootloader interface device, 
    /// and provides methods for reprogramming the device
    /// </summary>
    public class AtmelSerialBootloaderInterface : SerialBootloaderInterfaceBase
    {

        #region Constructors
        /// <summary>
        /// Atmel devices run at 115200 baud and are written in 256-byte blocks, so the clearing
        /// burst is 288 bytes.
        /// </summary>
        public AtmelSerialBootloaderInterface(string portName, BackgroundWorker worker)
            : base(portName, worker, 115200, 256)
        {
        }
        #endregion

        #region Command methods
        /// <summary>
        /// Sends 'A' followed by a two-byte big-endian address. Because the parameter is a byte,
        /// the high byte is always zero.
        /// </summary>
        protected override bool SetAddress(byte address)
        {
            const int addressSetTimeoutSeconds = 2;
            //serial interface, send the bytes in big endian (wire) order
            if (!SendCommand(new byte[] { (byte)'A', (byte)(address >> 8), (byte)(address & 0xff) },
                  TimeSpan.FromSeconds(addressSetTimeoutSeconds)))
            {
                ReportStatus("Address set error");
                return false;
            }
            return true;
        }
        #endregion

        public override ImageType DeviceType
        {
            get { return ImageType.Cola; }
        }
    }
}
