/*
 * Loads a firmware image, embedded in the assembly or read from a file, from text lines of hex
 * word address and hex word value into a byte array. It then checks a signature word at a fixed
 * word offset and takes the build number from that word's low byte. Both constructors set that
 * offset before calling LoadImage, which calls FindBuildNumber at its end.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;

namespace WelroNia
{
	public class FirmwareImage
	{
		public const int ApplicationVersionSignature = 0x434F4C00;   // 'COL\0'
		private readonly ImageType _imageType;
		byte[] _firmwareBytes;
		byte _buildNumber;
		int _signatureWordOffset;
		private readonly bool _loadedFromFile;

		public FirmwareImage(ImageType imageType)
		{
			_imageType = imageType;

			Assembly myAssembly = Assembly.GetExecutingAssembly();
			string resourceName;
			// The image type picks both the resource and the signature's word offset.
			if (imageType == ImageType.Cola)
			{
				resourceName = "WelroNia.Cola.rom";
				_signatureWordOffset = 70;
			}
			else
			{
				resourceName = "WelroNia.Cola -ATXMega.rom";
				_signatureWordOffset = 254;
			}

			using Stream stream = myAssembly.GetManifestResourceStream(resourceName);
			if (stream == null)
			{
				throw new NullReferenceException("Can't find the firmware image which should be embedded");
			}

			LoadImage(stream);
			_loadedFromFile = false;

		}

		public FirmwareImage(string filename)
		{
			if (filename == null) throw new ArgumentNullException("filename");
			_signatureWordOffset = 70;   // a Cola.rom file is laid out as the built-in Cola image

			using (FileStream stream = File.OpenRead(filename))
			{
				LoadImage(stream);
				_loadedFromFile = true;
			}
		}

		public bool LoadedFromFile
		{
			get { return _loadedFromFile; }
		}

		void LoadImage(Stream romFileStream)
		{
			List<byte> data = new List<byte>();
			if (romFileStream == null)
			{
				throw new ArgumentNullException("romFileStream");
			}

			TextReader romFileReader = new StreamReader(romFileStream);
			while (true)
			{
				string textLine = romFileReader.ReadLine();
				if (textLine == null) break;

				// Each line must be hex address, colon, hex 16-bit value, or the indexing or Parse
				// throws.
				string[] lineValues = textLine.Split(':');
				int lineAddress = int.Parse(lineValues[0], NumberStyles.HexNumber);
				ushort lineValue = UInt16.Parse(lineValues[1], NumberStyles.HexNumber);

				// The word is stored low byte first at byte address*2, padding with zeros to its
				// end, so gaps stay zero and a repeated or lower address overwrites; for example
				// 3:ABCD pads to 8 bytes, then stores CD at 6 and AB at 7.
				int addr = lineAddress * 2;
				int remainingZeroes = addr + 2 - data.Count;

				while (remainingZeroes-- > 0)
				{
					data.Add(0);
				}

				data[addr] = (byte)(lineValue & 0xFF);
				data[addr + 1] = (byte)(lineValue >> 8);
			}

			_firmwareBytes = data.ToArray();
			_buildNumber = FindBuildNumber();
		}


		byte FindBuildNumber()
		{
			// For offset 70 this reads four bytes at byte 140 in machine byte order.
			uint word = BitConverter.ToUInt32(_firmwareBytes, _signatureWordOffset * 2);
			if ((word & 0xFFFFFF00) != ApplicationVersionSignature)
			{
				throw new InvalidOperationException(string.Format("The {0} embedded firmware image does not appear to have a correct " +
				                                                  "build signature at word {1}", _imageType, _signatureWordOffset));
			}

			return (byte)(word & 0xFF);
		}

		public byte[] FirmwareBytes
		{
			get
			{
				return _firmwareBytes;
			}
		}

		public byte BuildNumber
		{
			get
			{
				return _buildNumber;
			}
		}
	}
}
