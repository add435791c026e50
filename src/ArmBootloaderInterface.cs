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
    internal class ArmBootloaderInterface : SerialBootloaderInterfaceBase
    {

        #region Constructors
        /// <summary>
        /// ARM devices run at 230400 baud with 512-byte blocks, double the Atmel block length.
        /// </summary>
        public ArmBootloaderInterface(string portName, BackgroundWorker worker)
            : base(portName, worker, 230400, 512)
        {
        }
        #endregion

        #region Command methods
        /// <summary>
        /// The ARM bootloader expects a four-byte address: three zero bytes and then the low byte,
        /// for example 'A',0,0,0,0 for address zero.
        /// </summary>
        protected override bool SetAddress(byte address)
        {
            const int addressSetTimeoutSeconds = 2;
            //serial interface, send the bytes in big endian (wire) order
           
            if (!SendCommand(new byte[] { (byte)'A', 0,0,0, address },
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
            get { return ImageType.Arm; }
        }
    }
}
