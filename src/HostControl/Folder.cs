using System;
using System.IO;

namespace caltatra.DevTools.HostControl
{
	/// <summary>
	/// Folders of the host: checks, creation and the program's own folder.
	/// </summary>
	public static class Folder
	{
		/// <summary>
		/// True when the folder exists.
		/// </summary>
		public static bool Exists(string _path)
		{
			return Directory.Exists(_path);
		}

		/// <summary>
		/// Creates the folder with all folders above it that are missing.
		/// </summary>
		public static void Create(string _path)
		{
			Directory.CreateDirectory(_path);
		}

		/// <summary>
		/// Folders with a meaning on the host.
		/// </summary>
		public static class SpecialFolders
		{
			/// <summary>
			/// The folder of the running program, ending in a separator.
			/// </summary>
			public static string Application
			{
				get
				{
					string path = AppDomain.CurrentDomain.BaseDirectory;
					if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
						path += Path.DirectorySeparatorChar;
					return path;
				}
			}
		}
	}
}
