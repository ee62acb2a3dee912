using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

using caltatra.DevTools.HostControl;

namespace caltatra.DevTools.Logging
{
	/// <summary>
	/// Buffers text lines and writes them to log files on a thread of its own, every
	/// ThreadIdleTime_ms, and once more when disposed. Each file starts with the general
	/// information and the header.
	/// </summary>
	public class TextFileLogger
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
		/// Written at the top of each file, after the general information; empty for none.
		/// </summary>
		public string HeaderOfEachFile;
		/// <summary>
		/// True to drop the oldest buffered lines when there is no memory for new ones.
		/// </summary>
		public bool BufferOverwriteWhenFull;
		/// <summary>
		/// True to blink the LED when lines are written.
		/// </summary>
		public bool LedBlinkWhenLogged;
		/// <summary>
		/// True to keep the LED on while there are lines to write.
		/// </summary>
		public bool LedOnWhenDataToLog;
		/// <summary>
		/// True to keep the LED on while writing fails.
		/// </summary>
		public bool LedOnWhenLogFailing;
		/// <summary>
		/// The LED of this logger.
		/// </summary>
		public LEDControl.LEDs LED;
		/// <summary>
		/// Written at the top of each file when set.
		/// </summary>
		public GeneralProgramInformation GeneralInfo;

		protected volatile bool m_dispose;

		private List<string> m_lines = new List<string>();
		private LogFiles m_files = new LogFiles();
		private object m_lock = new object();
		private ManualResetEvent m_wake = new ManualResetEvent(false);
		private Thread m_thread;
		private bool m_failing;

		/// <summary>
		/// A logger into the program's folder, not started.
		/// </summary>
		public TextFileLogger()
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
			FileExtension = ".txt";
			HeaderOfEachFile = string.Empty;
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
			m_thread.Name = "TextFileLoggerThread";
			m_thread.IsBackground = true;
			m_thread.Start();
		}

		/// <summary>
		/// Adds a line to write.
		/// </summary>
		public void AddLine(string _text)
		{
			if (m_dispose)
				return;

			bool first;
			lock (m_lock)
			{
				first = m_lines.Count == 0;
				m_lines.Add(_text);
			}
			if (first && LedOnWhenDataToLog)
				LEDControl.TurnLEDon(LED);
		}

		/// <summary>
		/// Drops the older half of the lines not yet written.
		/// </summary>
		public void TryToFreeSpace()
		{
			lock (m_lock)
			{
				m_lines.RemoveRange(0, (m_lines.Count + 1) / 2);
			}
		}

		/// <summary>
		/// Writes the lines left and ends the thread; lines added later are dropped.
		/// </summary>
		public void Dispose()
		{
			m_dispose = true;
			m_wake.Set();
			if (m_thread != null && m_thread != Thread.CurrentThread)
				m_thread.Join();
		}

		private void ThreadWrite()
		{
			while (!m_dispose)
			{
				m_wake.WaitOne(ThreadIdleTime_ms);
				WriteLines();
			}
			WriteLines();
		}

		private void WriteLines()
		{
			List<string> lines;
			lock (m_lock)
			{
				if (m_lines.Count == 0)
					return;
				lines = m_lines;
				m_lines = new List<string>();
			}

			try
			{
				StringBuilder text = new StringBuilder();
				foreach (string line in lines)
					text.Append(line).Append("\r\n");

				DateTime now = DateTime.Now;
				m_files.Select(LoggingPath, FolderNewEachDay, FileNameStrFormat, FileDateTimeStrFormat, FileExtension, File_MAXLENGTH, FileMaxTimeDuration, Encoding.UTF8.GetByteCount(text.ToString()), now);
				bool fresh = !File.Exists(m_files.FilePath) || new FileInfo(m_files.FilePath).Length == 0;
				if (!LogFiles.MakeRoom(LoggingPath, FileExtension, Folder_MAXSIZE, Folder_OverwriteWhenFull, Encoding.UTF8.GetByteCount((fresh ? GetHead() : string.Empty) + text.ToString())))
					throw new IOException("Logging folder full");

				// the current file may have been the oldest and gone
				if (fresh || !File.Exists(m_files.FilePath))
					text.Insert(0, GetHead());
				File.AppendAllText(m_files.FilePath, text.ToString());
			}
			catch
			{
				// the lines stay for the next try
				lock (m_lock)
				{
					m_lines.InsertRange(0, lines);
				}
				if (LedOnWhenLogFailing && !m_failing)
					LEDControl.TurnLEDon(LED);
				m_failing = true;
				return;
			}

			if (LedOnWhenLogFailing && m_failing)
				LEDControl.TurnLEDoff(LED);
			m_failing = false;
			if (LedBlinkWhenLogged)
				LEDControl.BlinkLED(LED);
			else if (LedOnWhenDataToLog && m_lines.Count == 0)
				LEDControl.TurnLEDoff(LED);
		}

		private string GetHead()
		{
			StringBuilder head = new StringBuilder();
			if (GeneralInfo != null)
			{
				head.AppendFormat("Company: {0}\r\n", GeneralInfo.Company);
				head.AppendFormat("SW Name: {0}\r\n", GeneralInfo.SW_Name);
				head.AppendFormat("SW Version: {0}\r\n", GeneralInfo.SW_Version);
				head.AppendFormat("SW BuildDate: {0}\r\n", GeneralInfo.SW_BuildDate);
				head.AppendFormat("SW StartTime: {0}\r\n", GeneralInfo.SW_StartTime);
				head.AppendFormat("Lib Version: {0}\r\n", GeneralInfo.Lib_Version);
				head.AppendFormat("CR Version: {0}\r\n", GeneralInfo.CR_Version);
				head.AppendFormat("OS Platform: {0}\r\n", GeneralInfo.OS_Platform);
				head.AppendFormat("OS Version: {0}\r\n", GeneralInfo.OS_Version);
			}
			if (!string.IsNullOrEmpty(HeaderOfEachFile))
				head.Append(HeaderOfEachFile).Append("\r\n");
			return head.ToString();
		}
	}
}
