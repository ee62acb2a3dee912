using System;
using System.IO;
using System.Windows.Forms;
using caltatra.DevTools.HostControl.Settings;

namespace BusHost
{
	/// <summary>
	/// The bus host: runs PCanBusController and shows its log in a window.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The optional argument is the settings folder; without it the settings come from
		/// Definitions.SETTINGS_PATH.
		/// </summary>
		[STAThread]
		static void Main(string[] _args)
		{
			if (_args.Length > 0)
			{
				Definitions.SETTINGS_PATH = Path.GetFullPath(_args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			}

			Application.EnableVisualStyles();
			Application.Run(new BusHostForm());
		}
	}
}
