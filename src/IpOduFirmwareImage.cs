/*
 * Loads the embedded IP_ODU image unchanged and finds its build number by scanning for a pair of
 * marker words. The bytes and the build number are set once in the constructor and are only read
 * afterwards.
 */
using System;
using System.IO;
using System.Reflection;

namespace WelroNia
{
    internal class IpOduFirmwareImage : IFirmwareImage
    {

        private byte[] _firmwareBytes;
        private int _buildNumber;

        public IpOduFirmwareImage()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using Stream resourceStream = assembly.GetManifestResourceStream("WelroNia.FirmwareImages.IP_ODU.bin");
            if (resourceStream == null)
                throw new NullReferenceException("Can't find the embedded IP_ODU firmware image");
            LoadApplicationBytes(resourceStream);  //may throw
            ExtractBuildNumber();
        }

        private void LoadApplicationBytes(Stream resourceStream)
        {
            _firmwareBytes = new byte[resourceStream.Length];
            resourceStream.Read(_firmwareBytes, 0, _firmwareBytes.Length);
        }

        private void ExtractBuildNumber()
        {
            // Only offsets that are multiples of four are tried. The bound Length - 11 keeps bytes
            // i + 8 through i + 11 inside the array, so for a 20-byte image the offsets tried are
            // 0, 4 and 8.
            for (int i = 0; i < _firmwareBytes.Length - 11; i += 4)
            {
                uint word1 = BitConverter.ToUInt32(_firmwareBytes, i);
                if (word1 != 0x53258631)
                    continue;
                uint word2 = BitConverter.ToUInt32(_firmwareBytes, i + 4);
                if (word2 != 0x19293949)
                    continue;
                // The first matching pair wins. If no pair is found, _buildNumber keeps its
                // default of 0.
                _buildNumber = BitConverter.ToInt32(_firmwareBytes, i + 8);
                break;
            }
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
