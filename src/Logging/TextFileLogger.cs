using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using caltatra.DevTools.HostControl;

namespace caltatra.DevTools.Logging
{
	/// <summary>
	/// Buffers text lines and writes them to log files on a thread of its own, every
	/// ThreadIdleTime_ms, and once more when disposed. Each file starts with the general
	/// information and the header.
	/// </summary>
	public class TextFileLogger : FileLogger
	{
		/// <summary>
		/// Written at the top of each file, after the general information; empty for none.
		/// </summary>
		public string HeaderOfEachFile;
		/// <summary>
		/// True to drop the oldest buffered lines when there is no memory for new ones.
		/// </summary>
		public bool BufferOverwriteWhenFull;
		/// <summary>
		/// True to keep the LED on while writing fails.
		/// </summary>
		public bool LedOnWhenLogFailing;

		private List<string> m_lines = new List<string>();
		private object m_lock = new object();
		private bool m_failing;

		/// <summary>
		/// A logger into the program's folder, not started.
		/// </summary>
		public TextFileLogger()
			: base(".txt")
		{
			HeaderOfEachFile = string.Empty;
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

		protected override void Write()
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
