using System;
using System.Collections.Generic;

using caltatra.DevTools.Serializer;

namespace caltatra.DevTools.HostControl.Settings
{
    /// <summary>
    /// Settings for the text file logger, stored as XML under the settings folder; public fields so
    /// the XML serializer can read and write them.
    /// </summary>
    public class TextFileLoggingSettings
    {
        public bool Enabled;
        public int ThreadIdleTime_ms;
        public bool BufferOverwriteWhenFull;

        public String LoggingPath;//should end with "\"

        // folder limits
        public Int32 Folder_MAXSIZE;        //the maximum size in bytes of the whole folder,
        //where all log files are located ("0" to not use this limit)
        public Boolean Folder_OverwriteWhenFull;    //"TRUE" to overwrite oldest file when the maximum
        //size of the folder is exceeded

        // folder and file name settings
        public Boolean FolderNewEachDay;		//whether to use a new sub folder for each new day
        public Int32 File_MAXLENGTH;            //the maximum size in bytes of a single log file
        // file time limit
        public int FileMaxDurationHours;
        public int FileMaxDurationMinutes;
        public int FileMaxDurationSeconds;
        /// <summary>
        /// Not serialized itself; the three hour, minute and second fields carry the value in the
        /// XML file instead.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public TimeSpan FileMaxDuration
        {
            get
            {
                // The TimeSpan constructor carries overflowing minutes or seconds into hours, so 0
                // h 90 min reads back as 1 h 30 min.
                return new TimeSpan(FileMaxDurationHours, FileMaxDurationMinutes, FileMaxDurationSeconds);
            }
            set
            {
                // Hours are taken from TotalHours, so spans of a day or more keep their full
                // length, e.g. 1 day 2 h 30 min stores 26, 30, 0.
                this.FileMaxDurationHours = (int)value.TotalHours;
                this.FileMaxDurationMinutes = value.Minutes;
                this.FileMaxDurationSeconds = value.Seconds;
            }
        }

        //the string format for the log file name, "{0}" will be replaced with the current time
        public String FileNameStringFormat;
        public String FileNameDateTimeStringFormat;//the string format for the timpestamp used in the file name
        public String FileExtension;//the file extension for the log file, e.g. ".txt"
        public String FileHeader;// header of each file, set to empty string if not needed

        //LED logging settings
        public Boolean LedBlinkWhenWritten;	//if TRUE, the LED will blink when a log file is written
        public Boolean LedOnWhenDataToWrite;	//if TRUE, the LED is on when there is sth to write to the file
        public Boolean LedOnWhenLogFailing;	//if TRUE, the LED is on when the logging failed (due to size restrictions)
        public LEDControl.LEDs LED;

        public TextFileLoggingSettings()
        {
            this.Enabled = false;

            // When a storage card folder exists, logs go there in a subfolder named after the last
            // non-empty segment of the application path.
            if (caltatra.DevTools.HostControl.Folder.Exists("\\SDMMC Card\\"))
            {
                this.LoggingPath = "\\SDMMC Card\\";
                List<string> folders = new List<string>();
                // The application path ends with a backslash, so splitting gives trailing empty
                // entries; these are dropped until a real folder name is found.
                folders.AddRange(caltatra.DevTools.HostControl.Folder.SpecialFolders.Application.Split('\\'));
                // If every segment is empty, nothing is added and the path becomes the card root
                // plus "TXTlog\".
                while (folders.Count > 0)
                {
                    if (!String.IsNullOrEmpty(folders[folders.Count - 1]))
                    {
                        this.LoggingPath += folders[folders.Count - 1] + "\\";
                        break;
                    }
                    folders.RemoveAt(folders.Count - 1);
                }
                this.LoggingPath += "TXTlog\\";
            }
            else
            {
                this.LoggingPath = caltatra.DevTools.HostControl.Folder.SpecialFolders.Application + "TXTlog\\";
            }

            this.ThreadIdleTime_ms = 5000;

            // 10 MB: 1024 * 1024 * 10 = 10485760 bytes per file.
            this.File_MAXLENGTH = 1024 * 1024 * 10;
            // 0 means the whole folder has no size limit.
            this.Folder_MAXSIZE = 0;
            this.Folder_OverwriteWhenFull = false;

            // Goes through the property so the three duration fields are set to 1, 0, 0.
            this.FileMaxDuration = TimeSpan.FromHours(1);
            this.FolderNewEachDay = false;

            this.FileNameStringFormat = "log_{0}";
            this.FileExtension = ".txt";
            this.FileNameDateTimeStringFormat = "yyyy_MM_dd__HH_mm_ss";
            this.FileHeader = String.Empty;

            this.BufferOverwriteWhenFull = false;

            this.LedBlinkWhenWritten = false;
            this.LedOnWhenDataToWrite = false;
            this.LED = LEDControl.LEDs.LEDRed;
        }

        /// <summary>
        /// Returns fresh defaults when the file cannot be loaded; the error text stays in
        /// _errorMessage.
        /// </summary>
        public static TextFileLoggingSettings Load(out String _errorMessage)
        {
            TextFileLoggingSettings _settings = null;
            _errorMessage = String.Empty;
            if (!XML.LoadFromXML<TextFileLoggingSettings>(Definitions.SETTINGS_PATH + Definitions.SettingsTextFileLoggingFileName, out _settings, out _errorMessage))
            {
                return new TextFileLoggingSettings();
            }
            else
            {
                // fix for old file extension behaviour (file extension needs a '.')
                if ((!String.IsNullOrEmpty(_settings.FileExtension)) && (_settings.FileExtension.IndexOf(".") < 0))
                {
                    _settings.FileExtension = "." + _settings.FileExtension;
                }
            }

            return _settings;
        }

        public static TextFileLoggingSettings Load()
        {
            String errorMessage = String.Empty;
            return Load(out errorMessage);
        }

        public Boolean Save(out String _errorMessage)
        {
            _errorMessage = String.Empty;
            // The settings folder is created first so the save does not fail on a missing
            // directory.
            if (!caltatra.DevTools.HostControl.Folder.Exists(Definitions.SETTINGS_PATH))
            {
                caltatra.DevTools.HostControl.Folder.Create(Definitions.SETTINGS_PATH);
            }
            return XML.SaveToXML<TextFileLoggingSettings>(Definitions.SETTINGS_PATH + Definitions.SettingsTextFileLoggingFileName, this, out _errorMessage);
        }

        public Boolean Save()
        {
            String errorMessage = String.Empty;
            return Save(out errorMessage);
        }

        public static Boolean SaveDefault()
        {
            TextFileLoggingSettings settings = new TextFileLoggingSettings();
            return settings.Save();
        }
    }
}
