/*
 * Holds the storage locations and file names used by the settings classes, and writes default
 * settings files for four of the logging settings.
 */
using caltatra.DevTools.Serializer;

namespace caltatra.DevTools.HostControl.Settings
{
    public static class Definitions
    {
        public static string SD_ROOT = @"\SDMMC Card\";
        /// <summary>
        /// SETTINGS_PATH and CMDLIST_PATH are built from SD_ROOT once, when the class is
        /// initialized, so assigning SD_ROOT later does not change them.
        /// </summary>
        public static string SETTINGS_PATH = SD_ROOT + @"Settings\";
        public static string SettingsUDPListenerFileName = @"UDPListenerSettings.xml";
        public static string SettingsPCanFileName = @"PCanSettings.xml";
        public static string SettingsPCanLoggingFileName = @"PCanLoggingSettings.xml";
        public static string SettingsTextFileLoggingFileName = @"TextFileLoggingSettings.xml";
        public static string SettingsScreenLoggingFileName = @"ScreenLoggingSettings.xml";
        public static string SettingsXmlLoggingFileName = @"XmlLoggingSettings.xml";
        public static string SettingsResultLoggingFileName = @"ResultLoggingSettings.xml";
        public static string SettingsDOCBusControllerFileName = @"DOCBusControllerSettings.xml";
        public static string SettingsSystemAddressFilterFileName = @"AddressFilterSettings.xml";
        public static string SettingsUDPLoggingFileName = @"UDPLoggingSettings.xml";
        public static string CMDLIST_PATH = SD_ROOT + @"CMDList\";
        public static string DefaultCMDFileName = @"caltatra.xml";

        /// <summary>
        /// Saves a newly constructed default instance of the screen, text file, UDP and XML logging
        /// settings. The other files named above are not written here.
        /// </summary>
        public static void SaveDefaultSettings()
        {
            ScreenLoggingSettings.SaveDefault();
            TextFileLoggingSettings.SaveDefault();
            UdpLoggingSettings.SaveDefault();
            XmlLoggingSettings.SaveDefault();
        }
    }
}
