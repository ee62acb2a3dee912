using System.Collections.Generic;
using caltatra.DevTools.Logging;
using caltatra.DevTools.Serializer;
namespace caltatra.DevTools.HostControl.Settings
{
    /// <summary>
    /// Settings for UDP log sending, stored as XML under the settings path. Public fields are what
    /// the serializer writes.
    /// </summary>
    public class UdpLoggingSettings
    {
        //==================================================================================
        //  Global Variables
        //==================================================================================

        public bool Enabled;

        /// <summary>
        /// Local Port of the UDP sender socket
        /// </summary>
        public int LocalPort;

        /// <summary>
        /// True, if the SystemInfo shall be sent at the first time, TTL detection shall be only done once
        /// </summary>
        public bool SystemInfoLogEnable;

        /// <summary>
        /// Thread Idle Time in ms
        /// </summary>
        public int ThreadIdleTime_ms;

        /// <summary>
        /// List of hosts, sending log messages to.
        /// </summary>
        public List<RemoteHostToSend> RemoteHostList;

        /// <summary>
        /// Enable / Disable LED Blinking, when logging to a remote host.
        /// </summary>
        public bool LedBlinkWhenDataSent;

        /// <summary>
        /// Enable / Disable LED permanently on, the device has data to send to a remote host.
        /// </summary>
        public bool LedOnWhenDataToSend;

        /// <summary>
        /// Defines which LED shall blink / be switched on, when logging to a remote host.
        /// </summary>
        public LEDControl.LEDs LED;
        
        //==================================================================================
        //  Constructor
        //==================================================================================

        public UdpLoggingSettings()
        {
            // The constructor values are the fallback whenever loading fails: disabled, local port
            // 11000, 500 ms idle time, red LED and no remote hosts.
            Enabled = false;
            SystemInfoLogEnable = false;
            LocalPort = 11000;
            RemoteHostList = new List<RemoteHostToSend>();
            ThreadIdleTime_ms = 500;
            LedBlinkWhenDataSent = false;
            LedOnWhenDataToSend = false;
            LED = LEDControl.LEDs.LEDRed;
        }

        //==================================================================================
        //  Public Methods
        //==================================================================================

        /// <summary>
        /// Loads the settings saved in the default file path. 
        /// </summary>
        /// <param name="_errorMessage">Error message "_errorMessage"</param>
        /// <returns></returns>
        public static UdpLoggingSettings Load(out string _errorMessage)
        {
            // Never returns null. If the file is missing or unreadable, a fresh default object is
            // returned and the reason is passed back in _errorMessage.
            UdpLoggingSettings output;
            _errorMessage = string.Empty;
            if (!XML.LoadFromXML(Definitions.SETTINGS_PATH + Definitions.SettingsUDPLoggingFileName, out output, out _errorMessage))
            {
                return new UdpLoggingSettings();
            }
            return output;
        }

        /// <summary>
        /// Same as Load(out), but any load error is silently dropped.
        /// </summary>
        public static UdpLoggingSettings Load()
        {
            string errorMessage = string.Empty;
            return Load(out errorMessage);
        }

        /// <summary>
        /// Save current settings to default file path.
        /// </summary>
        /// <param name="_errorMessage">Error message "_errorMessage"</param>
        /// <returns></returns>
        public bool Save(out string _errorMessage)
        {
            _errorMessage = string.Empty;
            // Creates the settings folder first so that a first save on a new system can write the
            // file.
            if (!Folder.Exists(Definitions.SETTINGS_PATH))
            {
                Folder.Create(Definitions.SETTINGS_PATH);
            }
            return XML.SaveToXML(Definitions.SETTINGS_PATH + Definitions.SettingsUDPLoggingFileName, this, out _errorMessage);
        }

        public bool Save()
        {
            string errorMessage = string.Empty;
            return Save(out errorMessage);
        }

        /// <summary>
        /// Save default settings to default file path.
        /// </summary>
        /// <returns></returns>
        public static bool SaveDefault()
        {
            var defaultSettings = GetDefaultSettings();
            return defaultSettings.Save();
        }

        /// <summary>
        /// Retrieves default settings
        /// </summary>
        /// <returns></returns>
        public static UdpLoggingSettings GetDefaultSettings()
        {
            // Unlike the constructor, the defaults here hold two hosts: one left at
            // RemoteHostToSend's own defaults, and localhost on port 65535.
            var defaultSettings = new UdpLoggingSettings();

            defaultSettings.RemoteHostList.Add(new RemoteHostToSend());

            var localHost = new RemoteHostToSend();
            localHost.Address = "localhost";
            localHost.Port = 65535;
            defaultSettings.RemoteHostList.Add(localHost);

            return defaultSettings;
        }
    }
}
