namespace caltatra.DevTools.HostControl.Settings
{
    using caltatra.DevTools.Serializer;
    /// <summary>
    /// Settings for the on-screen text log, stored as XML in the settings folder.
    /// </summary>
    public class ScreenLoggingSettings
    {
        public bool Enabled;
        public bool LastLineTop;
        public int MaxTextLength;

        /// <summary>
        /// Create new default settings object instance
        /// </summary>
        public ScreenLoggingSettings()
        {
            Enabled = false;
            LastLineTop = false;
            // Text length, in characters, above which the screen log is cleared.
            MaxTextLength = 15000;
        }

        /// <summary>
        /// Load settings from your Host Control
        /// </summary>
        public static ScreenLoggingSettings Load(out string _errorMessage)
        {
            ScreenLoggingSettings result = null;
            _errorMessage = string.Empty;
            if (!XML.LoadFromXML(Definitions.SETTINGS_PATH + Definitions.SettingsScreenLoggingFileName, out result, out _errorMessage))
                return new ScreenLoggingSettings();

            return result;
        }

        /// <summary>
        /// Load settings from your Host Control
        /// </summary>
        public static ScreenLoggingSettings Load()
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
            if (!Folder.Exists(Definitions.SETTINGS_PATH))
                Folder.Create(Definitions.SETTINGS_PATH);

            return XML.SaveToXML(Definitions.SETTINGS_PATH + Definitions.SettingsScreenLoggingFileName, this, out _errorMessage);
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
            ScreenLoggingSettings settings = new ScreenLoggingSettings();
            return settings.Save();
        }
    }
}
