/*
 * Adapts the library UDP logger to the HostControl settings. The constructor copies the port,
 * remote hosts, timing and LED options from a UdpLoggingSettings object into the base class and
 * starts logging when asked. SetGeneralInfo queues program details tagged with a device address.
 */
using System;
using System.Collections.Generic;
using caltatra.DevTools.DataStructures;
using caltatra.DevTools.HostControl.Settings;

namespace caltatra.DevTools.HostControl
{
    public class UdpLogger : caltatra.DevTools.Logging.UdpLogger
    {
        public UdpLogger(UdpLoggingSettings _settings, bool _startLogging)
        { 
            // With null settings nothing is copied and logging is not started, whatever
            // _startLogging says.
            if (_settings != null)
            {
                base.LocalPort = _settings.LocalPort;
                if(_settings.RemoteHostList != null && _settings.RemoteHostList.Count > 0)
                    RemoteHostList.AddRange(_settings.RemoteHostList.ToArray());
                base.ThreadIdleTime_ms = _settings.ThreadIdleTime_ms;
                base.LedBlinkWhenDataLogged = _settings.LedBlinkWhenDataSent;
                LedOnWhenDataToLog = _settings.LedOnWhenDataToSend;
                LED = _settings.LED;

                // A disabled configuration marks the logger as disposed and returns before
                // StartLogging. Logging therefore starts only when Enabled and _startLogging are
                // both true.
                m_dispose = !_settings.Enabled;
                if (!_settings.Enabled)
                    return;

                if (_startLogging)
                    StartLogging();
            }
        }

        public void SetGeneralInfo(uint _hostPcanAddr, GeneralProgramInformation _generalInfo)
        {
            // Each value is prefixed with the address as eight uppercase hex digits and a comma;
            // for example, 0x1A2B gives "00001A2B,".
            base.AddMssString("SYS: SW Name", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.SW_Name);
            base.AddMssString("SYS: SW Version", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.SW_Version);
            base.AddMssString("SYS: SW BuildDate", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.SW_BuildDate);
            base.AddMssString("SYS: Lib Version", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.Lib_Version);
            base.AddMssString("SYS: SW Company", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.Company);
            base.AddMssString("SYS: SW Start Time UTC", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.SW_StartTime);
            base.AddMssString("SYS: CR Version", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.CR_Version);
            base.AddMssString("SYS: OS Platform", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.OS_Platform);
            base.AddMssString("SYS: OS Version", string.Format("{0:X8},", _hostPcanAddr) + _generalInfo.OS_Version);
        }
    }
}
