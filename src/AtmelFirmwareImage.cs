using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

namespace WelroNia
{
    /// <summary>
    /// A representation of a firmware image in memory
    /// </summary>
    /// <remarks>The image contains a minimum build signature at a well known location, using which the image type and
    /// build number can be extracted.  The behaviour is undefined when Invoked on an invalid image</remarks>
    public class AtmelFirmwareImage : IFirmwareImage
    {
        #region Private members
        private readonly ImageType _imageType;
        private byte[] _firmwareBytes;
        private byte _buildNumber;        
        /// <summary>Hex signature for an application version signature found at the location in the constructor</summary>
        public const int ApplicationVersionSignature = 0x434F4C00;        // = "COL."        
        /// <summary>
        /// This is a word offset, so the byte position is twice the value; each image type sets it
        /// in SelectImage before loading.
        /// </summary>
        private int _signatureWordOffset;  // = 70 for cola;  254 for cutdown
        private readonly bool _loadedFromFile;
        //internal resource names
        private string _resourceName;
        #endregion

        #region Constructors
        /// <summary>
        /// SelectImage must run first, because LoadImage reads both the resource name and the
        /// signature offset that it sets.
        /// </summary>
        public AtmelFirmwareImage(ImageType imageType)
        {
            _imageType = imageType;
            Assembly assembly = Assembly.GetExecutingAssembly();
            SelectImage(imageType);
            using Stream resourceStream = assembly.GetManifestResourceStream(_resourceName);
            if (resourceStream == null)
                throw new NullReferenceException(String.Format(
                  "Can't find the firmware image {0} which should be embedded", _resourceName));
            LoadImage(resourceStream);  //may throw
            _loadedFromFile = false;
        }

        /// <summary>
        /// Any image type other than Cola selects the cut-down resource and its offset.
        /// </summary>
        private void SelectImage(ImageType imageType)
        {
            if (imageType == ImageType.Cola)
            {
                _resourceName = "WelroNia.FirmwareImages.Cola.rom";
                _signatureWordOffset = 70;                 //70 words -> 140 bytes into the image
            }
            else
            {
                _resourceName = "WelroNia.FirmwareImages.ColCutDown.rom";
                _signatureWordOffset = 254;          //254 words -> 508 bytes into the image
            }
        }

        /// <summary>
        /// Constructor - load the specified file.
        /// </summary>
        /// <param name="filename"></param>
        public AtmelFirmwareImage(string filename)
        {
            if (filename == null) throw new ArgumentNullException("filename");
            _signatureWordOffset = 70;  //a Cola.rom file is laid out as the built-in Cola image
            using (FileStream romFileStream = File.OpenRead(filename))
            {
                LoadImage(romFileStream);                
                _loadedFromFile = true;
            }
        }

        public bool LoadedFromFile
        {
            get{return _loadedFromFile;}
        }

        #endregion

        #region private methods
        /// <summary>
        /// Each line has the form "wordOffset:value", both in hex, and the value is stored
        /// little-endian. For example, "46:4C01" writes 0x01 at byte 140 and 0x4C at byte 141. Gaps
        /// between lines are zero-filled and a later line overwrites an earlier one. A line without
        /// a colon throws.
        /// </summary>
        private void LoadImage(Stream romFileStream)
        {
            List<byte> bytes = new List<byte>();
            if (romFileStream == null) throw new ArgumentNullException("romFileStream");
            TextReader textReader = new StreamReader(romFileStream);

            while (true)
            {
                string line = textReader.ReadLine();
                if (line == null) break;
                string[] fields = line.Split(new char[] { ':' }); 
                int targetWordOffset = int.Parse(fields[0], System.Globalization.NumberStyles.HexNumber);
                ushort value = ushort.Parse(fields[1], System.Globalization.NumberStyles.HexNumber);

                int byteOffset = targetWordOffset * 2; //Least Significant Byte first
                // Grows the list just enough to hold the two bytes of this word; it stays
                // unchanged when the offset is already covered.
                int extraBytesNeeded = byteOffset + 2 - bytes.Count;
                while (extraBytesNeeded-->0)
                {
                    bytes.Add(0);
                }
                bytes[byteOffset] = (byte)(value & 0xff);
                bytes[byteOffset + 1] = (byte)(value >> 8);
            }
            _firmwareBytes = bytes.ToArray();
            _buildNumber = FindBuildNumber();
        }

        /// <summary>
        /// Reads four little-endian bytes at twice the word offset; for Cola that is bytes 140 to
        /// 143. An image shorter than that throws from BitConverter.
        /// </summary>
        private byte FindBuildNumber()
        {
            //extract the first 4 bytes from the word location
            uint appSignature = BitConverter.ToUInt32(_firmwareBytes, _signatureWordOffset * 2);
            //the top 24 bits hold the signature, the low byte the build number
            if ((appSignature & 0xFFFFFF00) != ApplicationVersionSignature)
                throw new InvalidOperationException(String.Format(
                  "The {0} embedded firmware image does not appear to have a correct build signature at word {1}",
                  _imageType, _signatureWordOffset));

            // Keeps only the low byte, so build numbers range from 0 to 255.
            return (byte)(appSignature & 0xff);  //slice off the top byte
        }
        #endregion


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
