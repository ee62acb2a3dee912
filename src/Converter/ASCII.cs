using System.Text;

namespace caltatra.DevTools.Converter
{
	/// <summary>
	/// Text with one byte a character.
	/// </summary>
	public static class ASCII
	{
		/// <summary>
		/// Each byte as the character of that code.
		/// </summary>
		public static string FromByteArray(byte[] _bytes)
		{
			StringBuilder sb = new StringBuilder(_bytes.Length);
			foreach (byte b in _bytes)
			{
				sb.Append((char)b);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Each character as one byte.
		/// </summary>
		public static byte[] ToByteArray(string _text)
		{
			byte[] bytes = new byte[_text.Length];
			for (int i = 0; i < _text.Length; i++)
			{
				bytes[i] = (byte)_text[i];
			}
			return bytes;
		}
	}
}
