using System;
using Xunit;

namespace WelroNia.Tests
{
    public class DiagnosticFunctionsTests
    {
        /// <summary>
        /// A diagnostic port whose replies to V and F are given by the test.
        /// </summary>
        class Replies : ICommandInterface
        {
            readonly string _software, _fpga;

            public Replies(string software, string fpga)
            {
                _software = software;
                _fpga = fpga;
            }

            public string SendAsciiCommand(string command)
            {
                if (command == "V") return _software;
                if (command == "F") return _fpga;
                throw new ArgumentException(command);
            }
        }

        [Fact]
        public void Versions_AreReadFromTheUnitsHexReplies()
        {
            var functions = new DiagnosticFunctions(new Replies("434F4C1E", "1A"));
            Assert.Equal(30, functions.GetSoftwareVersion());
            Assert.Equal(26, functions.GetFpgaVersion());
        }

        [Fact]
        public void RepliesThatAreNoVersion_GiveMinusOne()
        {
            var withoutSignature = new DiagnosticFunctions(new Replies("12345678", "?"));
            Assert.Equal(-1, withoutSignature.GetSoftwareVersion());
            Assert.Equal(-1, withoutSignature.GetFpgaVersion());
            Assert.Equal(-1, new DiagnosticFunctions(new Replies("?", "")).GetSoftwareVersion());
        }
    }
}
