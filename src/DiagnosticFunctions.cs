using System.Globalization;

namespace WelroNia
{
    /// <summary>
    /// Version queries on the unit's diagnostic port. A reply that isn't a version gives -1; a
    /// timeout reaches the caller as the command interface throws it.
    /// </summary>
    public class DiagnosticFunctions
    {
        private readonly ICommandInterface _commandInterface;

        public DiagnosticFunctions(ICommandInterface commandInterface)
        {
            _commandInterface = commandInterface;
        }

        /// <summary>
        /// 'V' answers as the bootloader does: eight hex digits, "COL" in the top 24 bits and the
        /// build number in the low byte.
        /// </summary>
        public int GetSoftwareVersion()
        {
            uint version;
            if (!uint.TryParse(_commandInterface.SendAsciiCommand("V"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out version)
                || (version & 0xFFFFFF00) != AtmelFirmwareImage.ApplicationVersionSignature)  // "COL"
                return -1;
            return (int)(version & 0xFF);
        }

        /// <summary>
        /// 'F' answers the FPGA version in hex.
        /// </summary>
        public int GetFpgaVersion()
        {
            int version;
            if (!int.TryParse(_commandInterface.SendAsciiCommand("F"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out version))
                return -1;
            return version;
        }
    }
}
