using System;
using System.Text;

namespace caltatra.DevTools.Converter
{
	/// <summary>
	/// Bytes as upper-case hex text and back.
	/// </summary>
	public static class HEXString
	{
		/// <summary>
		/// One byte as two hex digits, e.g. "0A".
		/// </summary>
		public static string FromByte(byte _byte)
		{
			return _byte.ToString("X2");
		}

		/// <summary>
		/// Two hex digits as one byte.
		/// </summary>
		public static byte ToByte(string _hex)
		{
			return Convert.ToByte(_hex.Trim(), 16);
		}

		/// <summary>
		/// The bytes as hex digits without separator, e.g. "0A1B".
		/// </summary>
		public static string FromByteArray(byte[] _bytes)
		{
			return FromByteArray(_bytes, "");
		}

		/// <summary>
		/// The bytes as hex digits with the separator between them, e.g. "0A 1B".
		/// </summary>
		public static string FromByteArray(byte[] _bytes, string _separator)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < _bytes.Length; i++)
			{
				if (i > 0)
				{
					sb.Append(_separator);
				}
				sb.Append(FromByte(_bytes[i]));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Hex digits, with or without blanks between the bytes, as bytes.
		/// </summary>
		public static byte[] ToByteArray(string _hex)
		{
			string hex = _hex.Replace(" ", "");
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = ToByte(hex.Substring(2 * i, 2));
			}
			return bytes;
		}
	}
}
