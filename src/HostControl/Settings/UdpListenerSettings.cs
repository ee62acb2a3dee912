/*
 * Settings for the UDP listener, stored as XML at SETTINGS_PATH plus the UDP listener file name.
 * Load returns defaults whenever reading fails, so callers always get an object. Save creates the
 * settings folder before writing.
 */
using System.Xml.Serialization;
using caltatra.DevTools.Serializer;

namespace caltatra.DevTools.HostControl.Settings
{
    public class UdpListenerSettings
    {
        /// <summary>
        /// False by default, so the listener stays closed unless the settings file enables it.
        /// </summary>
        public bool Enabled;
        public int LocalPort;
        public int ThreadIdleTime_ms;

        /// <summary>
        /// These defaults are also used when loading fails and by SaveDefault.
        /// </summary>
        public UdpListenerSettings()
        {
            this.Enabled = false;
            this.LocalPort = 11003;
            this.ThreadIdleTime_ms = 1000;
        }

        public static UdpListenerSettings Load(out string _errorMessage)
        {
            UdpListenerSettings udplSettings = null;
            _errorMessage = string.Empty;

            // On failure the error message stays filled while a default object is returned.
            // Callers can only tell a fallback from a real load by checking the message.
            if (!XML.LoadFromXML<UdpListenerSettings>(Definitions.SETTINGS_PATH + Definitions.SettingsUDPListenerFileName, out udplSettings, out _errorMessage))
            {
                return new UdpListenerSettings();
            }
            return udplSettings;
        }

        public static UdpListenerSettings Load()
        {
            string dummy = string.Empty;
            return Load(out dummy);
        }

        public bool Save(out string _errorMessage)
        {
            _errorMessage = string.Empty;
            // The folder is created first so that the XML write does not fail on a missing
            // directory.
            if (!Folder.Exists(Definitions.SETTINGS_PATH))
            {
                Folder.Create(Definitions.SETTINGS_PATH);
            }
            
            return XML.SaveToXML<UdpListenerSettings>(
                                                        Definitions.SETTINGS_PATH + Definitions.SettingsUDPListenerFileName,
                                                        this,
                                                        out _errorMessage
                                                      );
        }

        public bool Save()
        {
            string dummy = string.Empty;
            return this.Save(out dummy);
        }

        /// <summary>
        /// Overwrites any existing settings file with the constructor defaults.
        /// </summary>
        public static bool SaveDefault()
        {
            UdpListenerSettings udplSettings = new UdpListenerSettings();
            
            return udplSettings.Save();
        }
    }
}
