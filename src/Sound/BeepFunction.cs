namespace caltatra.DevTools.Sound
{
	/// <summary>
	/// Sounds of the system.
	/// </summary>
	public static class BeepFunction
	{
		/// <summary>
		/// The MessageBeep type values.
		/// </summary>
		public enum MessageBeepType : uint
		{
			Default = 0xFFFFFFFF,
			Ok = 0x00000000,
			Error = 0x00000010,
			Question = 0x00000020,
			Warning = 0x00000030,
			Information = 0x00000040
		}
	}
}
