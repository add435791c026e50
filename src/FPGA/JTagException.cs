using System;

namespace WelroNia.FPGA
{
    /// <summary>
    /// Signals an XSVF stream that can't be played, or a unit whose TDO doesn't match.
    /// </summary>
    public class JTagException : Exception
    {
        public JTagException(string message) : base(message)
        {
        }
    }
}
