namespace caltatra.DevTools.Converter
{
	/// <summary>
	/// Bytes taken as ASCII characters, one byte a character.
	/// </summary>
	public static class ASCII_Bytes
	{
		/// <summary>
		/// The bytes as ASCII bytes: each byte is one character, so the bytes stay as they are.
		/// </summary>
		public static byte[] FromByteArray(byte[] _bytes)
		{
			return ASCII.ToByteArray(ASCII.FromByteArray(_bytes));
		}
	}
}
