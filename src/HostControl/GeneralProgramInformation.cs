/*
 * Gathers descriptive strings about a program and its host. Field initialisers fill the library,
 * runtime and OS version strings as each object is built. The parameterised constructor first runs
 * the parameterless one, which blanks the caller-supplied fields, then overwrites them with its
 * arguments.
 */
using System;

namespace caltatra.DevTools.HostControl
{
	public class GeneralProgramInformation
	{
		public string Company;
		public string SW_Name;
		public string SW_Version;
		public string SW_StartTime;
		public string SW_BuildDate;
		/// <summary>
		/// Each read returns the current UTC time, so two reads differ, and the empty setter
		/// discards any assigned value.
		/// </summary>
		public DateTime CreationTime_UTC
		{
			get
			{
				return DateTime.UtcNow;
			}
			set{}
		}
		public string Lib_Version = Version.GetDevToolsVersion;
		public string CR_Version = string.Format("{0}", Environment.Version);
		public string OS_Platform = string.Format("{0}", Environment.OSVersion.Platform);
		public string OS_Version = string.Format("{0}", Environment.OSVersion.Version);

		public GeneralProgramInformation()
		{
			Company = string.Empty;
			SW_Name = string.Empty;
			SW_Version = string.Empty;
			SW_StartTime = string.Empty;
			SW_BuildDate = string.Empty;
		}

		public GeneralProgramInformation(string _company, string _programName, string _programVersion, DateTime _startTime, string _buildDate)
			:
		this()
		{
			Company = _company;
			SW_Name = _programName;
			SW_Version = _programVersion;
			// The timestamp is stored as text to whole seconds with a 24-hour clock and no
			// time-zone marker, so 2:05 PM becomes 14:05:00.
			SW_StartTime = _startTime.ToString("yyyy-MM-dd HH:mm:ss");
			SW_BuildDate = _buildDate;
		}
	}
}
