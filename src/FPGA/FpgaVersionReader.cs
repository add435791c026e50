/*
 * Reads the VHDL source embedded in this assembly once, at construction, and parses a hexadecimal
 * version constant out of it. Both the raw text and the parsed number are kept in readonly fields
 * behind getter-only properties.
 */
using System;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Text.RegularExpressions;

namespace WelroNia.FPGA
{
    public class FpgaVersionReader
    {
        private readonly String _vhdl;
        private readonly int _version;

        public FpgaVersionReader()
        {
            _vhdl = ReadVhdlVersionResource();
            _version = ExtractVersionFromVhdl(_vhdl);
        }

        private static string ReadVhdlVersionResource()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var versionSource = assembly.GetManifestResourceStream("WelroNia.FPGA.version.vhd");
            // A missing resource stops construction here, before any parsing runs.
            if (versionSource == null)
            {
                throw new NullReferenceException("Can't find the fpga version file which should be embedded");
            }
            using (var sr = new StreamReader(versionSource))
            {
                return sr.ReadToEnd();
            }
        }

        internal static int ExtractVersionFromVhdl(String vhdl)
        {
            // Captures the hex digits in X"…"; after VERSION:, so X"1A"; yields 26; without a
            // match the group is empty and int.Parse throws FormatException.
            var regex = new Regex(@"VERSION:.*X\""([0-9a-fA-F]+)\"";");
            return int.Parse(regex.Match(vhdl).Groups[1].ToString(),
                NumberStyles.HexNumber);
        }

        public string VHDL
        {
            get { return _vhdl; }
        }

        public int Version
        {
            get { return _version; }
        }
    }
}
