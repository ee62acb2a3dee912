using System.Text;

namespace caltatra.DevTools.Converter
{
	/// <summary>
	/// The 6-bit code of ISO/IEC 15962: 6 bits a character, from the first bit on.
	/// </summary>
	public static class ASCII_6bit
	{
		/// <summary>
		/// Decodes the 6-bit characters from the byte at _offset on; trailing padding is dropped.
		/// </summary>
		public static string ToASCIIString(byte[] _bytes, int _offset)
		{
			StringBuilder sb = new StringBuilder();
			int numBits = (_bytes.Length - _offset) * 8;
			for (int bit = 0; bit + 6 <= numBits; bit += 6)
			{
				int code = 0;
				for (int i = 0; i < 6; i++)
				{
					int pos = bit + i;
					code = (code << 1) | ((_bytes[_offset + pos / 8] >> (7 - pos % 8)) & 1);
				}
				sb.Append((char)(((code & 0x20) != 0) ? code : code | 0x40));
			}
			return sb.ToString().TrimEnd('@', ' ');
		}
	}
}
