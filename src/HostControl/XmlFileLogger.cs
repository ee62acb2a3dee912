using System;

using caltatra.DevTools.HostControl;
using caltatra.DevTools.Logging;
using caltatra.DevTools.HostControl.Settings;


namespace caltatra.DevTools.HostControl
{
	/// <summary>
	/// Summary description for XmlFileLogger.
	/// </summary>
	public class XmlFileLogger : caltatra.DevTools.Logging.XmlFileLogger
	{
		/// <summary>
		/// Constructor with default settings.
		/// </summary>
		public XmlFileLogger() : base()
		{
			//default settings!!
			base.ThreadIdleTime_ms	= 5000;
			base.File_MAXLENGTH		= 1024 * 1024 * 10;		//10 MB
			base.FileMaxTimeDuration= TimeSpan.FromDays(1);	//1 day

			//start with rootdocument
			if (DocumentName.Length > 0)
				StartDocument(DocumentName);

			// initialize memory status checker
			if (!MemoryStatusChecker.Initialized)
				MemoryStatusChecker.Initialize();
		}


		/// <summary>
		/// Every setting is copied before Enabled is checked. A disabled logger sets m_dispose, so
		/// StartElement and AddObject return without writing, and no document or logging is
		/// started.
		/// </summary>
		public XmlFileLogger(XmlLoggingSettings _settings, bool _startLogging) : base()
		{
			//copy the settings
			base.LoggingPath			= _settings.LoggingPath;

			base.ThreadIdleTime_ms		= _settings.ThreadIdleTime_ms;

			base.File_MAXLENGTH			= _settings.File_MAXLENGTH;
			base.Folder_MAXSIZE			= _settings.Folder_MAXSIZE;
			base.Folder_OverwriteWhenFull= _settings.Folder_OverwriteWhenFull;
			base.FileMaxTimeDuration	= _settings.FileMaxDuration;
			base.FolderNewEachDay		= _settings.FolderNewEachDay;

			base.FileNameStrFormat		= _settings.FileNameStringFormat;
			base.FileExtension			= _settings.FileExtension;
			base.FileDateTimeStrFormat	= _settings.FileNameDateTimeStringFormat;

			base.DocumentName			= _settings.DocumentName;

			//copy the LED settings
			base.LedBlinkWhenLogged		= _settings.LedBlinkWhenWritten;
			base.LED					= _settings.LED;
			base.LedOnWhenDataToLog		= _settings.LedOnWhenDataToWrite;

			//
			m_dispose = !_settings.Enabled;
			if (!_settings.Enabled)
				return;


			//start with rootdocument
			if (DocumentName.Length > 0)
				StartDocument(DocumentName);

			//start logging
			if (_startLogging)
				StartLogging();

			// initialize memory status checker
			if (!MemoryStatusChecker.Initialized)
				MemoryStatusChecker.Initialize();
		}

		public void Dispose()
		{
			// The shared memory status checker is disposed before the base logger (not by a
			// disabled logger, which did not start it).
			if (!m_dispose)
				MemoryStatusChecker.Dispose();
			base.Dispose ();
		}

		#region base function overrides

		/// <summary>
		/// Drops the element silently when disabled, or when the memory checker is initialized and
		/// reports no memory available. If the checker was never initialized, writing goes ahead.
		/// </summary>
		public void StartElement(String _elementName)
		{
			if (m_dispose)
				return;

			if (	MemoryStatusChecker.Initialized &&
				!	MemoryStatusChecker.IsMemoryAvailable)
				return;

			base.StartElement(_elementName);
		}

		/// <summary>
		/// Uses the same drop rules as StartElement.
		/// </summary>
		public void AddObject(object obj)
		{
			if (m_dispose)
				return;

			if (	MemoryStatusChecker.Initialized &&
				!	MemoryStatusChecker.IsMemoryAvailable)
				return;

			base.AddObject(obj);
		}

		#endregion
	}
}
