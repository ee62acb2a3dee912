/*
 * Holds the XML logging options as public fields that are saved to and loaded from a file under
 * Definitions.SETTINGS_PATH through the XML helper. The constructor fills in defaults and builds
 * the logging path from the application folder. Load falls back to those defaults when reading
 * fails, and adds a leading dot to a file extension that lacks one.
 */
namespace caltatra.DevTools.HostControl.Settings
{
    using System;
    using System.Collections.Generic;

    using caltatra.DevTools.Serializer;
    public class XmlLoggingSettings
    {
        public bool Enabled;
        public int ThreadIdleTime_ms;
        public string LoggingPath;
        public int Folder_MAXSIZE;
        public bool Folder_OverwriteWhenFull;
        public bool FolderNewEachDay;
        public int File_MAXLENGTH;
        public int FileMaxDurationHours;
        public int FileMaxDurationMinutes;
        public int FileMaxDurationSeconds;
        public string FileNameStringFormat;
        public string FileNameDateTimeStringFormat;
        public string FileExtension;
        public string DocumentName;
        public bool LedBlinkWhenWritten;
        public bool LedOnWhenDataToWrite;
        public LEDControl.LEDs LED;

        /// <summary>
        /// Not serialized; the hours, minutes and seconds fields carry the value instead, so only
        /// whole seconds survive a save.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public TimeSpan FileMaxDuration
        {
            get
            {
                // Hours may exceed 23 because TimeSpan carries the overflow into days, so 36 hours
                // round-trips as 1 day 12 hours.
                return new TimeSpan(FileMaxDurationHours, FileMaxDurationMinutes, FileMaxDurationSeconds);
            }
            set
            {
                // Hours are taken from TotalHours, so spans of a day or more keep their full length.
                FileMaxDurationHours = (int)value.TotalHours;
                // For 90 minutes, TotalHours is 1.5 and truncates to 1, Minutes gives 30 and
                // Seconds gives 0.
                FileMaxDurationMinutes = value.Minutes;
                FileMaxDurationSeconds = value.Seconds;
            }
        }

        /// <summary>
        /// Create new default settings object instance
        /// </summary>
        public XmlLoggingSettings()
        {
            Enabled = false;

            //Set default logging-path according Host Control device
            if (Folder.Exists(@"\SDMMC Card\"))
            {
                // With the card folder present, the path becomes the card root plus the last
                // non-empty segment of the application folder. For \Program Files\App\ the split
                // ends in an empty part that is dropped, which gives \SDMMC Card\App\XMLlog\. This
                // literal is separate from Definitions.SD_ROOT.
                LoggingPath = @"\SDMMC Card\";
                List<string> strList = new List<string>();
                strList.AddRange(Folder.SpecialFolders.Application.Split(new char[] { '\\' }));
                // If every segment is empty the list runs out and nothing is added, which leaves
                // \SDMMC Card\XMLlog\.
                while (strList.Count > 0)
                {
                    if (!string.IsNullOrEmpty(strList[strList.Count - 1]))
                    {
                        LoggingPath += strList[strList.Count - 1] + @"\";
                        break;
                    }
                    else
                        strList.RemoveAt(strList.Count - 1);
                }
                LoggingPath += "XMLlog" + @"\";
            }
            else
                LoggingPath = Folder.SpecialFolders.Application + "XMLlog" + @"\";

            ThreadIdleTime_ms = 5000;
            File_MAXLENGTH = 10 * 1024 * 1024; //10MB (1024^2)
            Folder_MAXSIZE = 0; //unlimited
            Folder_OverwriteWhenFull = false;

            // Assigned through the property, which stores 1 hour, 0 minutes and 0 seconds in the
            // three serialized fields.
            FileMaxDuration = new TimeSpan(1, 0, 0);
            FolderNewEachDay = false;

            FileNameStringFormat = "log_{0}";
            FileNameDateTimeStringFormat = "yyyy_MM_dd__HH_mm_ss";
            FileExtension = ".xml";
            DocumentName = "NewDocument";
            LedBlinkWhenWritten = false;
            LedOnWhenDataToWrite = false;
            LED = LEDControl.LEDs.LEDRed;
        }
      
        /// <summary>
        /// Load settings from your Host Control
        /// </summary>
        public static XmlLoggingSettings Load(out string _errorMessage)
        {
            XmlLoggingSettings result = null;
            _errorMessage = string.Empty;
            // On a failed load the caller receives fresh defaults, and the error text stays in
            // _errorMessage.
            if (!XML.LoadFromXML(caltatra.DevTools.HostControl.Settings.Definitions.SETTINGS_PATH + caltatra.DevTools.HostControl.Settings.Definitions.SettingsXmlLoggingFileName, out result, out _errorMessage))
                return new XmlLoggingSettings();

            // Only an extension with no dot anywhere gets one prepended: "xml" becomes ".xml",
            // while an empty value or one such as "x.ml" stays as it is.
            if (!string.IsNullOrEmpty(result.FileExtension) && result.FileExtension.IndexOf(".") < 0)
                result.FileExtension = "." + result.FileExtension;

            return result;
        }

        /// <summary>
        /// Load settings from your Host Control
        /// </summary>
        public static XmlLoggingSettings Load()
        {
            string dummy = string.Empty;
            return Load(out dummy);
        }

        /// <summary>
        /// Save settings to your Host Control
        /// </summary>
        public bool Save(out string _errorMessage)
        {
            _errorMessage = string.Empty;
            // Creates the settings folder before writing; only SETTINGS_PATH itself is created
            // here.
            if (!Folder.Exists(Definitions.SETTINGS_PATH))
                Folder.Create(Definitions.SETTINGS_PATH);

            return XML.SaveToXML(Definitions.SETTINGS_PATH + Definitions.SettingsXmlLoggingFileName, this, out _errorMessage);
        }

        /// <summary>
        /// Save settings to your Host Control
        /// </summary>
        public bool Save()
        {
            string dummy = string.Empty;
            return Save(out dummy);
        }

        /// <summary>
        /// Save default settings
        /// </summary>
        public static bool SaveDefault()
        {
            // Writes the constructor's values, so the saved logging path reflects whether the card
            // folder existed at that moment.
            XmlLoggingSettings settings = new XmlLoggingSettings();
            return settings.Save();
        }
    }
}
