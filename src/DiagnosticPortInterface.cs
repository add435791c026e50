using System;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;

namespace WelroNia
{
    /// <summary>
    /// This class provides access to a COLA-specific test interface via a serial port
    /// </summary>
    public class DiagnosticPortInterface: ICommandInterface, IDisposable
    {

        #region Construction & disposal
        public DiagnosticPortInterface(string portName)            
        {
            // Fixed at 115200 baud, 8N1. Opening the port may throw if it is in use or missing.
            _port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            _port.Encoding = Encoding.ASCII;
            _port.NewLine = "\r";  //used for ReadLine method
            _port.ReadTimeout = 1000;    //ms
            _port.Open();           //may throw InvalidOperationException(already open) or IoException (not available)
        }
        #endregion


        #region IDisposable's Dispose to free the serial port
        public void Dispose()
        {
            _port.Dispose();
        }
        #endregion

        #region send test commands and other diags
        /// <summary>
        /// Waits up to 2 seconds for each byte, and a timeout throws. The reply ends at a carriage
        /// return.
        /// </summary>
        public string SendAsciiCommand(string command)
        {
            _port.ReadTimeout = 2000;
            _port.DiscardInBuffer();
            _port.Write(command + "\r");
            StringBuilder response = new StringBuilder(100);
            int nextByte;
            while (true)
            {
                nextByte = _port.ReadByte();
                if (nextByte == '\r')    //Carriage return means end of line
                {
                    //process command
                    return response.ToString();
                }
                else if (nextByte == 0x2d) continue;
                else if (nextByte < 0x20) continue;
                response.Append((char)nextByte);
            }
        }
        #endregion
    
        private readonly SerialPort _port;
    }
}
