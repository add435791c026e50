/*
 * Loads the Arm firmware image embedded in the assembly, drops its leading 24576 bytes, and reads
 * the build number from the first four bytes of what remains. Both values are set once in the
 * constructor and are only read afterwards.
 */
using System;
using System.IO;
using System.Reflection;

namespace WelroNia
{
    internal class ArmFirmwareImage : IFirmwareImage
    {

        private byte[] _firmwareBytes;
        private int _buildNumber;

        public ArmFirmwareImage()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using Stream resourceStream = assembly.GetManifestResourceStream("WelroNia.FirmwareImages.ArmCola.pbin");
            if (resourceStream == null)
                throw new NullReferenceException("Can't find the embedded Arm firmware image");
            LoadApplicationBytes(resourceStream);  //may throw
            // Needs _firmwareBytes, so it has to run after LoadApplicationBytes.
            ExtractBuildNumber();
        }

        private void LoadApplicationBytes(Stream resourceStream)
        {
            byte[] extFileBytes = new byte[resourceStream.Length];
            resourceStream.Read(extFileBytes, 0, extFileBytes.Length);
            // A resource of 24576 + 1000 bytes gives a 1000-byte image, and source byte 24576
            // becomes index 0.
            _firmwareBytes = new byte[extFileBytes.Length - 24576];  //strip off the unused bootloader bytes
            Array.Copy(extFileBytes, 24576, _firmwareBytes, 0, _firmwareBytes.Length);
        }

        private void ExtractBuildNumber()
        {
            // Reads bytes 0 to 3 in the machine's byte order, so an image shorter than four bytes
            // makes BitConverter throw.
            _buildNumber = BitConverter.ToInt32(_firmwareBytes, 0);
        }

        #region public properties

        public byte[] FirmwareBytes
        {
            get { return _firmwareBytes; }
        }

        public int BuildNumber
        {
            get { return _buildNumber; }
        }

        #endregion

    }
}
