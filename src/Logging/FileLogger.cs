using System;
using System.Threading;

using caltatra.DevTools.HostControl;

namespace caltatra.DevTools.Logging
{
	/// <summary>
	/// The settings and the writing thread that the text and XML file loggers share: the thread
	/// calls Write every ThreadIdleTime_ms, and once more when disposed.
	/// </summary>
	public abstract class FileLogger
	{
		/// <summary>
		/// The folder of the log files, ending in a separator.
		/// </summary>
		public string LoggingPath;
		/// <summary>
		/// Time between two writes, in ms.
		/// </summary>
		public int ThreadIdleTime_ms;
		/// <summary>
		/// A new file is started when a write would make the current one longer (bytes; 0: no limit).
		/// </summary>
		public int File_MAXLENGTH;
		/// <summary>
		/// Maximum size in bytes of all log files in LoggingPath (0: no limit).
		/// </summary>
		public int Folder_MAXSIZE;
		/// <summary>
		/// True to delete the oldest files when the folder is full; false to stop writing.
		/// </summary>
		public bool Folder_OverwriteWhenFull;
		/// <summary>
		/// A new file is started when the current one is older (zero: no limit).
		/// </summary>
		public TimeSpan FileMaxTimeDuration;
		/// <summary>
		/// True to write into a sub-folder a day (yyyy_MM_dd).
		/// </summary>
		public bool FolderNewEachDay;
		/// <summary>
		/// The file name; {0} is the time the file is started, formatted by FileDateTimeStrFormat.
		/// </summary>
		public string FileNameStrFormat;
		/// <summary>
		/// The format of the time in the file name.
		/// </summary>
		public string FileDateTimeStrFormat;
		/// <summary>
		/// The file extension, with its dot.
		/// </summary>
		public string FileExtension;
		/// <summary>
		/// True to blink the LED when data is written.
		/// </summary>
		public bool LedBlinkWhenLogged;
		/// <summary>
		/// True to keep the LED on while there is data to write.
		/// </summary>
		public bool LedOnWhenDataToLog;
		/// <summary>
		/// The LED of this logger.
		/// </summary>
		public LEDControl.LEDs LED;
		/// <summary>
		/// Written at the top of each file when set.
		/// </summary>
		public GeneralProgramInformation GeneralInfo;

		protected volatile bool m_dispose;

		internal LogFiles m_files = new LogFiles();
		private ManualResetEvent m_wake = new ManualResetEvent(false);
		private Thread m_thread;

		/// <summary>
		/// A logger into the program's folder with files of the extension, not started.
		/// </summary>
		protected FileLogger(string _fileExtension)
		{
			LoggingPath = Folder.SpecialFolders.Application;
			ThreadIdleTime_ms = 5000;
			File_MAXLENGTH = 1024 * 1024 * 10;
			Folder_MAXSIZE = 0;
			Folder_OverwriteWhenFull = false;
			FileMaxTimeDuration = TimeSpan.FromHours(1);
			FolderNewEachDay = false;
			FileNameStrFormat = "log_{0}";
			FileDateTimeStrFormat = "yyyy_MM_dd__HH_mm_ss";
			FileExtension = _fileExtension;
			LED = LEDControl.LEDs.LEDRed;
		}

		/// <summary>
		/// Starts the writing thread (once; not after Dispose).
		/// </summary>
		public void StartLogging()
		{
			if (m_dispose || m_thread != null)
				return;

			m_thread = new Thread(ThreadWrite);
			m_thread.Name = GetType().Name + "Thread";
			m_thread.IsBackground = true;
			m_thread.Start();
		}

		/// <summary>
		/// Writes what is left and ends the thread; what is added later is dropped.
		/// </summary>
		public void Dispose()
		{
			m_dispose = true;
			m_wake.Set();
			if (m_thread != null && m_thread != Thread.CurrentThread)
				m_thread.Join();
		}

		/// <summary>
		/// Writes what was added since the last write.
		/// </summary>
		protected abstract void Write();

		private void ThreadWrite()
		{
			while (!m_dispose)
			{
				m_wake.WaitOne(ThreadIdleTime_ms);
				Write();
			}
			Write();
		}
	}
}
