namespace caltatra.DevTools
{
	/// <summary>
	/// Version of this library.
	/// </summary>
	public static class Version
	{
		/// <summary>
		/// The assembly version of caltatra.DevTools.
		/// </summary>
		public static string GetDevToolsVersion
		{
			get { return typeof(Version).Assembly.GetName().Version.ToString(); }
		}
	}
}
