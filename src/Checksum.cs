using System.Collections.Generic;

namespace caltatra.DevTools
{
	/// <summary>
	/// Checksums of the reader protocols.
	/// </summary>
	public static class Checksum
	{
		/// <summary>
		/// Reflected CRC-16 (preset 0xFFFF, polynom 0x8408), low byte first. Appending it to the
		/// data gives a CRC of {0, 0} over the whole frame.
		/// </summary>
		public static byte[] GetCRC16(IEnumerable<byte> _data)
		{
			return GetCRC16(0xFFFF, 0x8408, new List<byte>(_data).ToArray(), false);
		}

		/// <summary>
		/// Reflected CRC-16 with the given preset and polynom, without final XOR; low byte first
		/// unless _highByteFirst.
		/// </summary>
		public static byte[] GetCRC16(ushort _preset, ushort _polynom, byte[] _data, bool _highByteFirst)
		{
			int crc = _preset;
			foreach (byte b in _data)
			{
				crc ^= b;
				for (int i = 0; i < 8; i++)
				{
					crc = ((crc & 1) != 0) ? (crc >> 1) ^ _polynom : crc >> 1;
				}
			}

			byte low = (byte)(crc & 0xFF);
			byte high = (byte)(crc >> 8);
			return _highByteFirst ? new byte[] { high, low } : new byte[] { low, high };
		}

		/// <summary>
		/// The byte sum modulo 256.
		/// </summary>
		public static byte[] GetMOD256(IEnumerable<byte> _data)
		{
			int sum = 0;
			foreach (byte b in _data)
			{
				sum += b;
			}
			return new byte[] { (byte)(sum & 0xFF) };
		}
	}
}
