/*
 * Holds the PCan logging options: LED flags for detection and scanning, UTC timestamps, and nested
 * settings for UDP, screen, text-file and XML logging. Load reads them from one XML file under
 * Definitions.SETTINGS_PATH and returns defaults if loading fails. Save creates the settings
 * folder when it is missing, then writes. SaveDefault writes defaults with a text-file header and
 * the UDP default settings.
 */
using System;

using caltatra.DevTools.HostControl.Settings;
using caltatra.DevTools.Serializer;

namespace caltatra.DevTools.HostControl.Settings
{
    public class PCanLoggingSettings
    {
        // general settings

        /// <summary>
        /// The LED to indicate a logging error
        /// </summary>
        public LEDControl.LEDs LoggingLED;

        /// <summary>
        /// Of the six LED flags, only the two NextDevice blink flags start true.
        /// </summary>
        public Boolean DetectLED_BlinkNextDeviceEnabled;
        public Boolean DetectLED_BlinkDeviceDetectedEnabled;
        public Boolean DetectLED_OnDeviceDetectedEnabled;
        public Boolean ScanLED_BlinkNextDeviceEnabled;
        public Boolean ScanLED_BlinkScanOkEnabled;
        public Boolean ScanLED_OnScanOkEnabled;
        
        public Boolean TimestampUtcEnabled; // get timestamp as UTC time

        public UdpLoggingSettings LogUdpSettings;
        public ScreenLoggingSettings LogScreenSettings;
        public TextFileLoggingSettings LogTextFileSettings;//(log manager for text files)
        public XmlLoggingSettings LogXmlSettings;//(log manager for XML files)

        /// <summary>
        /// Every nested settings object is created here, so a newly built instance has no null
        /// sub-settings.
        /// </summary>
        public PCanLoggingSettings()
        {
            this.LoggingLED = LEDControl.LEDs.LEDGreen;

            this.DetectLED_BlinkDeviceDetectedEnabled = false;
            this.DetectLED_BlinkNextDeviceEnabled = true;
            this.DetectLED_OnDeviceDetectedEnabled = false;

            this.ScanLED_BlinkNextDeviceEnabled = true;
            this.ScanLED_BlinkScanOkEnabled = false;
            this.ScanLED_OnScanOkEnabled = false;

            this.TimestampUtcEnabled = true;

            this.LogUdpSettings = new UdpLoggingSettings();
            this.LogScreenSettings = new ScreenLoggingSettings();
            this.LogTextFileSettings = new TextFileLoggingSettings();
            this.LogXmlSettings = new XmlLoggingSettings();
        }

        /// <summary>
        /// On failure, defaults are returned while the error text stays in _errorMessage, so
        /// callers learn of the failure only through that parameter.
        /// </summary>
        public static PCanLoggingSettings Load(out String _errorMessage)
        {
            PCanLoggingSettings _settings = null;
            _errorMessage = String.Empty;
            if (!XML.LoadFromXML<PCanLoggingSettings>(Definitions.SETTINGS_PATH + Definitions.SettingsPCanLoggingFileName, out _settings, out _errorMessage))
            {
                return new PCanLoggingSettings();
            }

            return _settings;
        }

        /// <summary>
        /// Discards the error message, so a failed load looks like a default instance.
        /// </summary>
        public static PCanLoggingSettings Load()
        {
            String errorMessage = String.Empty;
            return Load(out errorMessage);
        }

        /// <summary>
        /// The result of creating the folder is not checked; only the XML write result is returned.
        /// </summary>
        public Boolean Save(out String _errorMessage)
        {
            _errorMessage = String.Empty;
            if (!caltatra.DevTools.HostControl.Folder.Exists(Definitions.SETTINGS_PATH))
            {
                caltatra.DevTools.HostControl.Folder.Create(Definitions.SETTINGS_PATH);
            }
            return XML.SaveToXML<PCanLoggingSettings>(Definitions.SETTINGS_PATH + Definitions.SettingsPCanLoggingFileName, this, out _errorMessage);
        }

        public Boolean Save()
        {
            String errorMessage = String.Empty;
            return Save(out errorMessage);
        }

        /// <summary>
        /// Differs from a plain default Save: it sets a five-column, semicolon-separated text-file
        /// header and replaces the UDP settings with UdpLoggingSettings.GetDefaultSettings.
        /// </summary>
        public static Boolean SaveDefault()
        {
            PCanLoggingSettings settings = new PCanLoggingSettings();
            settings.LogTextFileSettings.FileHeader = "Timestamp;PCan Address;CMD Name;Result (0x);Data bytes (0x)";
            settings.LogUdpSettings = UdpLoggingSettings.GetDefaultSettings();
            return settings.Save();
        }
    }
}
