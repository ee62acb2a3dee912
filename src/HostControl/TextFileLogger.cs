/*
 * Wraps the base TextFileLogger from the Logging namespace with host settings and a memory check
 * that all loggers share. The settings constructor copies each text-file setting onto the base
 * logger. Only when logging is enabled does it start logging, if asked, and initialise
 * MemoryStatusChecker. AddLine drops lines, or makes room for them, when memory runs low.
 * m_dispose, set when logging is disabled, turns AddLine into a no-op and keeps Dispose away from
 * the memory checker.
 */
using System;

using caltatra.DevTools.HostControl.Settings;
using caltatra.DevTools.Logging;

namespace caltatra.DevTools.HostControl
{
    public class TextFileLogger : caltatra.DevTools.Logging.TextFileLogger
    {
        // setup a new log file manager w/o special settings
        public TextFileLogger()
        {
            // This constructor leaves the memory checker alone and uses a one-day file duration,
            // where the settings default is one hour.
            this.ThreadIdleTime_ms = 5000;

            this.File_MAXLENGTH = 1024 * 1024 * 10;
            FileMaxTimeDuration = TimeSpan.FromDays(1);
        }

        public TextFileLogger(TextFileLoggingSettings _settings, Boolean _startLogging)
        {
            this.LoggingPath = _settings.LoggingPath;
            this.ThreadIdleTime_ms = _settings.ThreadIdleTime_ms;

            this.File_MAXLENGTH = _settings.File_MAXLENGTH;
            this.Folder_MAXSIZE = _settings.Folder_MAXSIZE;
            this.Folder_OverwriteWhenFull = _settings.Folder_OverwriteWhenFull;
            this.FileMaxTimeDuration = _settings.FileMaxDuration;
            this.FolderNewEachDay = _settings.FolderNewEachDay;

            this.FileNameStrFormat = _settings.FileNameStringFormat;
            this.FileDateTimeStrFormat = _settings.FileNameDateTimeStringFormat;
            this.FileExtension = _settings.FileExtension;
            this.HeaderOfEachFile = _settings.FileHeader;

            this.BufferOverwriteWhenFull = _settings.BufferOverwriteWhenFull;

            this.LedBlinkWhenLogged = _settings.LedBlinkWhenWritten;
            this.LedOnWhenDataToLog = _settings.LedOnWhenDataToWrite;
            this.LedOnWhenLogFailing = _settings.LedOnWhenLogFailing;
            this.LED = _settings.LED;

            // m_dispose is the inverse of Enabled: a disabled logger keeps its copied settings but
            // never starts.
            this.m_dispose = !_settings.Enabled;
            if (!_settings.Enabled)
            {
                return;
            }

            // Logging starts before the memory checker is initialised; lines added in between pass
            // AddLine without a memory test, because it checks Initialized first.
            if (_startLogging)
            {
                this.StartLogging();
            }

            // The checker is static, so only the first enabled logger initialises it.
            if (!MemoryStatusChecker.Initialized)
            {
                MemoryStatusChecker.Initialize();
            }
        }

        /// <summary>
        /// Disposes the shared memory checker too, even though other loggers may have started it;
        /// a logger made with logging disabled did not start it and leaves it running.
        /// </summary>
        public void Dispose()
        {
            if (!m_dispose)
                MemoryStatusChecker.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// When memory is low, a logger set to overwrite calls TryToFreeSpace and still adds the
        /// line; any other logger drops it without an error.
        /// </summary>
        public void AddLine(String _text)
        {
            // memory stuff
            if (!m_dispose)
            {
                if (MemoryStatusChecker.Initialized && !MemoryStatusChecker.IsMemoryAvailable)
                {
                    if (this.BufferOverwriteWhenFull)
                    {
                        this.TryToFreeSpace();
                    }
                    else
                    {
                        return;
                    }
                }
                base.AddLine(_text);
            }
        }
    }
}
