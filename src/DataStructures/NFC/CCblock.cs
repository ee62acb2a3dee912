/*
 * Reads a capability block from a byte array after checking it has at least four bytes and a fixed
 * first byte, then keeps bytes 1 to 3 raw. Properties decode them on each read: the version byte
 * splits into major and minor nibbles, the size byte scales to bytes, and the access byte splits
 * into read and write nibbles.
 */
using System;

namespace caltatra.DevTools.DataStructures.NFC
{
	public class CCblock
	{
		private byte VersionNumber;
		private byte MemSize;
		private byte RWAccess;

		public int VersionMajor
		{
			// Example: a version byte of 0x12 gives major 1, minor 2 and the string "1.2".
			get { return (VersionNumber & 0xF0) >> 4; }
		}

		public int VersionMinor
		{
			get { return (VersionNumber & 0x0F); }
		}

		public string VersionSupported
		{
			get { return string.Format("{0}.{1}", VersionMajor, VersionMinor); }
		}

		public int MemoryInBytes
		{
			// The size byte counts 8-byte units, so 0x06 gives 48 and the largest byte, 255, gives
			// 2040.
			get { return MemSize * 8; }
		}

		public int ReadAccess
		{
			get { return (RWAccess & 0xF0) >> 4; }
		}

		public bool IsReadGranted
		{
			get { return (ReadAccess == 0x00) ? true : false; }
		}

		public int WriteAccess
		{
			get { return (RWAccess & 0x0F); }
		}

		public bool IsWriteGranted
		{
			get { return (WriteAccess == 0x00) ? true : false; }
		}

		public bool IsWriteDisabled
		{
			get { return (WriteAccess == 0x0F) ? true : false; }
		}

		public CCblock(byte[] _ccBlockBytes)
		{
			// Only the first four bytes are read, so any extra bytes are ignored; a null array
			// throws when Length is read.
			if (_ccBlockBytes.Length < 4)
				throw new ArgumentException("Not enough bytes for a CC Block");

			if (_ccBlockBytes[0] != 0xe1)
				throw new ArgumentException("Magic number not present!");

			VersionNumber = _ccBlockBytes[1];
			MemSize = _ccBlockBytes[2];
			RWAccess = _ccBlockBytes[3];
		}
	}
}
