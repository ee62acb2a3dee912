/*
 * Holds PCan connection settings (host address, COM port name and baud rate) plus detection limits
 * with ranges of addresses to skip. Byte values are stored as hex text and converted through
 * HEXString when set or read. Load and Save work on one XML file under Definitions.SETTINGS_PATH,
 * and Load returns defaults when loading fails. SaveDefault adds one skip range before saving.
 */
using System;
using System.Collections.Generic;
using caltatra.DevTools.Serializer;

namespace caltatra.DevTools.HostControl.Settings
{
    public class PCanSettings
    {
        /// <summary>
        /// Both ends of the range are kept as hex text and parsed back to bytes by the getters each
        /// time they are called.
        /// </summary>
        public class AddressSkip
        {
            public String FirstToSkip_HEX;
            public String LastToSkip_HEX;

            public AddressSkip()
            {
                this.FirstToSkip_HEX = "00";
                this.LastToSkip_HEX = "00";
            }

            /// <summary>
            /// SaveDefault builds its one range with this constructor, from 0x50 to 0x60.
            /// </summary>
            public AddressSkip(byte _first, byte _last)
            {
                this.FirstToSkip_HEX = caltatra.DevTools.Converter.HEXString.FromByte(_first);
                this.LastToSkip_HEX = caltatra.DevTools.Converter.HEXString.FromByte(_last);
            }
            public Byte GetFirstToSkip()
            {
                return caltatra.DevTools.Converter.HEXString.ToByte(FirstToSkip_HEX);
            }
            public Byte GetLastToSkip()
            {
                return caltatra.DevTools.Converter.HEXString.ToByte(LastToSkip_HEX);
            }
        }

        public class DetectSkipInfo
        {
            public int MaxNumDevices;
            public List<AddressSkip> AddressSkipList;

            /// <summary>
            /// A new instance has MaxNumDevices 0 and an empty skip list; only SaveDefault adds a
            /// range.
            /// </summary>
            public DetectSkipInfo()
            {
                MaxNumDevices = 0;
                AddressSkipList = new List<AddressSkip>();
            }
        }

        public String HostAddress_HEX;
        public String COMport_Name;
        public UInt32 COMport_Baudrate;

        public DetectSkipInfo DetectSkip;

        /// <summary>
        /// Defaults are the host address text below, port COM2 at 57600 baud, and an empty
        /// detection skip setup.
        /// </summary>
        public PCanSettings()
        {
            // general settings
            this.HostAddress_HEX = "01100100";
            this.COMport_Name = "COM2";
            this.COMport_Baudrate = 57600;

            // detection
            this.DetectSkip = new DetectSkipInfo();
        }

        /// <summary>
        /// Falls back to a fresh default instance, which has no skip range, unlike the file that
        /// SaveDefault writes.
        /// </summary>
        public static PCanSettings Load(out String _errorMessage)
        {
            PCanSettings _settings = null;
            _errorMessage = String.Empty;
            if (!XML.LoadFromXML<PCanSettings>(Definitions.SETTINGS_PATH + Definitions.SettingsPCanFileName, out _settings, out _errorMessage))
            {
                return new PCanSettings();
            }

            return _settings;
        }

        public static PCanSettings Load()
        {
            String errorMessage = String.Empty;
            return Load(out errorMessage);
        }

        /// <summary>
        /// Creates the settings folder first when missing; only the XML write result is returned.
        /// </summary>
        public Boolean Save(out String _errorMessage)
        {
            _errorMessage = String.Empty;
            if (!caltatra.DevTools.HostControl.Folder.Exists(Definitions.SETTINGS_PATH))
            {
                caltatra.DevTools.HostControl.Folder.Create(Definitions.SETTINGS_PATH);
            }
            return XML.SaveToXML<PCanSettings>(Definitions.SETTINGS_PATH + Definitions.SettingsPCanFileName, this, out _errorMessage);
        }

        public Boolean Save()
        {
            String errorMessage = String.Empty;
            return Save(out errorMessage);
        }

        /// <summary>
        /// Writes the defaults plus one skip range; the result is that of Save.
        /// </summary>
        public static Boolean SaveDefault()
        {
            PCanSettings settings = new PCanSettings();
            settings.DetectSkip.AddressSkipList.Add(new AddressSkip(0x50, 0x60));

            return settings.Save();
        }
    }
}
