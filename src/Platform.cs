using System;

namespace caltatra.DevTools
{
	/// <summary>
	/// Facts about the platform the library runs on.
	/// </summary>
	public static class Platform
	{
		/// <summary>
		/// True only on the Windows CE host-control device.
		/// </summary>
		public static bool IsMSSComputer
		{
			get { return Environment.OSVersion.Platform == PlatformID.WinCE; }
		}
	}
}
