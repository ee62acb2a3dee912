namespace caltatra.DevTools.Communication.Protocols.iIDv4
{
	/// <summary>
	/// Standard parameter bytes of the v4 protocol.
	/// </summary>
	public static class StdParams
	{
		/// <summary>
		/// First data byte of a command that asks for data.
		/// </summary>
		public const byte GET_byte = 0x01;
	}
}
