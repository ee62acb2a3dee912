using System;
using System.Collections.Generic;
using System.IO;

namespace caltatra.DevTools.Logging
{
	/// <summary>
	/// The file a file logger writes to, and room for it in the logging folder: a sub-folder a day
	/// when wanted, a new file when the current one would grow past its maximum length or is older
	/// than its maximum duration, the oldest files deleted when the folder would grow past its
	/// maximum size and overwriting is allowed.
	/// </summary>
	internal class LogFiles
	{
		/// <summary>
		/// The file written to, null before the first write.
		/// </summary>
		internal string FilePath;
		private string m_folder;
		private DateTime m_fileStart;

		/// <summary>
		/// Picks the file for _length more bytes written at _now; true when a new file is started.
		/// A new file named like the current one (same time stamp) stays the current one.
		/// </summary>
		internal bool Select(string _loggingPath, bool _newEachDay, string _nameFormat, string _dateTimeFormat, string _extension, int _maxLength, TimeSpan _maxDuration, long _length, DateTime _now)
		{
			string folder = _loggingPath;
			if (_newEachDay)
				folder += _now.ToString("yyyy_MM_dd") + Path.DirectorySeparatorChar;
			if (!Directory.Exists(folder))
				Directory.CreateDirectory(folder);

			long current = (FilePath != null && File.Exists(FilePath)) ? new FileInfo(FilePath).Length : 0;
			if (FilePath != null && folder == m_folder
				&& !(_maxLength > 0 && current > 0 && current + _length > _maxLength)
				&& !(_maxDuration > TimeSpan.Zero && _now - m_fileStart >= _maxDuration))
				return false;

			string path = folder + string.Format(_nameFormat, _now.ToString(_dateTimeFormat)) + _extension;
			if (path == FilePath)
				return false;

			FilePath = path;
			m_folder = folder;
			m_fileStart = _now;
			return true;
		}

		/// <summary>
		/// True when _length more bytes fit into the logging folder (all its files with the
		/// extension, sub-folders included; a maximum of 0 means no limit). With _overwrite the
		/// least recently written files are deleted until they fit.
		/// </summary>
		internal static bool MakeRoom(string _loggingPath, string _extension, int _maxSize, bool _overwrite, long _length)
		{
			if (_maxSize <= 0)
				return true;

			List<FileInfo> files = new List<FileInfo>(new DirectoryInfo(_loggingPath).GetFiles("*" + _extension, SearchOption.AllDirectories));
			files.Sort(delegate(FileInfo _a, FileInfo _b)
			{
				int byTime = _a.LastWriteTimeUtc.CompareTo(_b.LastWriteTimeUtc);
				return byTime != 0 ? byTime : string.CompareOrdinal(_a.FullName, _b.FullName);
			});
			long size = 0;
			foreach (FileInfo file in files)
				size += file.Length;

			while (size + _length > _maxSize && files.Count > 0)
			{
				if (!_overwrite)
					return false;
				size -= files[0].Length;
				files[0].Delete();
				files.RemoveAt(0);
			}
			return true;
		}
	}
}
