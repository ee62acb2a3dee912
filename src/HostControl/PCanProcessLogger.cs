/*
 * Fans host events out to optional screen, UDP, text-file and XML loggers and drives a logging LED
 * from configured flags. Only loggers whose settings are enabled are created, so each use checks
 * for null. LogSuccess, LogFail and LogEvent switch on EventNames values and return at once after
 * Dispose; text-file and XML loggers receive only general information here, not event lines.
 */
using System;
using System.Windows.Forms;

using caltatra.DevTools.Logging;
using caltatra.DevTools.HostControl.Settings;
using caltatra.DevTools.Communication.PCanBusControl;
using caltatra.DevTools.DataStructures;

namespace caltatra.DevTools.HostControl
{
	public class PCanProcessLogger
	{
		public TextFileLogger			LogTextFile;
		public UdpLogger				LogUdp;
		public XmlFileLogger			LogXml;
		public WinFormsTextBoxLogger	LogScreen;
		
		private PCanLoggingSettings		m_LoggingSettings;
		/// <summary>
		/// Volatile so logging calls on other threads read the flag fresh after Dispose sets it.
		/// </summary>
		private volatile bool			m_disposed;

		
		#region constructor + dispose (+ setup)
		/// <summary>
		/// The screen logger gets null as its first argument; SetScreenTextBox attaches its text
		/// box later.
		/// </summary>
		public PCanProcessLogger(PCanLoggingSettings _logSettings)
		{
			m_LoggingSettings		= _logSettings;

			//WinFormsTextBoxLogger
			if (_logSettings.LogScreenSettings.Enabled)
				LogScreen			= new WinFormsTextBoxLogger(null, _logSettings.LogScreenSettings.Enabled, _logSettings.LogScreenSettings.LastLineTop, _logSettings.LogScreenSettings.MaxTextLength, null);
			
			//text file logging
			if (_logSettings.LogTextFileSettings.Enabled)
				LogTextFile			= new TextFileLogger(_logSettings.LogTextFileSettings, true);
			
			//udp logging
			if (_logSettings.LogUdpSettings.Enabled)
				LogUdp				= new UdpLogger(_logSettings.LogUdpSettings, true);
			
			//xml logging
			if (_logSettings.LogXmlSettings.Enabled)
				LogXml				= new XmlFileLogger(_logSettings.LogXmlSettings, true);
		}

		/// <summary>
		/// m_disposed is set only after every created logger is disposed.
		/// </summary>
		public void Dispose()
		{
			//free specific resources
			if (LogScreen != null)
				LogScreen.Dispose();
			if (LogTextFile != null)
				LogTextFile.Dispose();

			if (LogUdp != null)
				LogUdp.Dispose();
			
			if (LogXml != null)
				LogXml.Dispose();

			m_disposed				= true;
			return;
		}

		public void			SetGeneralInformation(UInt32 _hostPCanAddr, GeneralProgramInformation _generalInfo)
		{
			//WinFormsTextBoxLogger
			if (LogScreen != null)
			{
				// The screen logger also gets AddGeneralInfo at once, here and again in
				// SetScreenTextBox; the text-file and XML loggers only store the object.
				LogScreen.GeneralInfo	= _generalInfo;
				LogScreen.AddGeneralInfo();
			}

			//text file logging
			if (LogTextFile != null)
			{
				LogTextFile.GeneralInfo	= _generalInfo;
			}
			
			//xml logging
			if (LogXml != null)
			{
				LogXml.GeneralInfo	= _generalInfo;
			}
		}

		//Set Screen Control
		public void			SetScreenTextBox(TextBox _tb)
		{
			//WinFormsTextBoxLogger
			if (LogScreen != null)
			{
				LogScreen.SetTextBox(_tb);
				LogScreen.AddGeneralInfo();
			}
		}
		#endregion

		//Logging
		#region public logging functions
		public void			LogSuccess(string _eventName, object _eventData)
		{
			if (m_disposed)
				return;

			// Only the screen line carries this timestamp, in UTC or local time per
			// TimestampUtcEnabled; the UDP string has none added here.
			DateTime _timestamp;
			if (m_LoggingSettings.TimestampUtcEnabled)
				_timestamp		= DateTime.UtcNow;
			else
				_timestamp		= DateTime.Now;

			string strScreen	= "";
			string strUdp		= "";


			// Device cases read screen and UDP text from their event-args type through 'as', so
			// _eventData must be that type; other events send only a string _eventData to UDP.
			switch (_eventName)
			{
				// LED calls only queue thread-pool work, so logging does not wait for the LED.
				case EventNames.DETECT_PBC:
					strScreen	= (_eventData as PCanBusPbcInformationEventArgs).GetScreenString();
					strUdp		= (_eventData as PCanBusPbcInformationEventArgs).GetUdpString();
					
					//blink led
					if (m_LoggingSettings.DetectLED_BlinkDeviceDetectedEnabled)
						LEDControl.BlinkLEDFast(m_LoggingSettings.LoggingLED);

					//turn led on
					if (m_LoggingSettings.DetectLED_OnDeviceDetectedEnabled)
						LEDControl.TurnLEDon(m_LoggingSettings.LoggingLED);
					break;
				
				case EventNames.DETECT_READER:
					strScreen	= (_eventData as PCanBusReaderInformationEventArgs).GetScreenString();
					strUdp		= (_eventData as PCanBusReaderInformationEventArgs).GetUdpString();
		
					//blink led
					if (m_LoggingSettings.DetectLED_BlinkDeviceDetectedEnabled)
						LEDControl.BlinkLEDFast(m_LoggingSettings.LoggingLED);

					//turn led on
					if (m_LoggingSettings.DetectLED_OnDeviceDetectedEnabled)
						LEDControl.TurnLEDon(m_LoggingSettings.LoggingLED);
					break;
				
				case EventNames.SCAN:
					// Null SCAN data leaves both strings empty, so nothing is logged, yet the LED
					// still reacts.
					if (_eventData != null)
					{
						strScreen	= (_eventData as PCanBusScanInformationEventArgs).GetScreenString();
						strUdp		= (_eventData as PCanBusScanInformationEventArgs).GetUdpString();
					}

					//blink led
					if (m_LoggingSettings.ScanLED_BlinkScanOkEnabled)
						LEDControl.BlinkLEDFast(m_LoggingSettings.LoggingLED);

					//turn led on
					if (m_LoggingSettings.ScanLED_OnScanOkEnabled)
						LEDControl.TurnLEDon(m_LoggingSettings.LoggingLED);
					break;

				// Next-device events only blink the LED; with both strings empty no line is
				// written.
				case EventNames.DETECT_NEXTDEVICE:
					//blink led
					if (m_LoggingSettings.DetectLED_BlinkNextDeviceEnabled)
						LEDControl.BlinkLEDFast(m_LoggingSettings.LoggingLED);
					break;

				case EventNames.SCAN_NEXTDEVICE:
					//blink led
					if (m_LoggingSettings.ScanLED_BlinkNextDeviceEnabled)
						LEDControl.BlinkLEDFast(m_LoggingSettings.LoggingLED);
					break;
				
				default:
					// Non-string data gives null, which the IsNullOrEmpty checks below skip.
					strUdp		= _eventData as String;
					break;
			}

			//WinFormsTextBoxLogger
			if ((LogScreen != null) && !string.IsNullOrEmpty(strScreen))
				LogScreen.AddLine(string.Format("{0} ->\t{1}", _timestamp.ToString("yyyy-MM-dd HH:mm:ss"), strScreen));
			
			//udp logging
			if ((LogUdp != null) && !string.IsNullOrEmpty(strUdp))
				LogUdp.AddMssString(_eventName, strUdp);
		}

		/// <summary>
		/// Only undoes the LED: it turns the logging LED off when the matching on-flag is set,
		/// clearing an LED lit by LogSuccess; blink flags are not checked and no logger receives
		/// anything.
		/// </summary>
		public void			LogFail(string _eventName, object _eventData)
		{
			if (m_disposed)
				return;

			switch (_eventName)
			{
				case EventNames.DETECT_PBC:
				case EventNames.DETECT_READER:
					//turn led off
					if (m_LoggingSettings.DetectLED_OnDeviceDetectedEnabled)
						LEDControl.TurnLEDoff(m_LoggingSettings.LoggingLED);					
					break;

				case EventNames.SCAN:
					//turn led off
					if (m_LoggingSettings.ScanLED_OnScanOkEnabled)
						LEDControl.TurnLEDoff(m_LoggingSettings.LoggingLED);					
					break;
			}
			
			//nothing for udp and xml

			return;
		}

		public void			LogEvent(string _eventName, string _eventData)
		{
			if (m_disposed)
				return;

			DateTime _timestamp;
			if (m_LoggingSettings.TimestampUtcEnabled)
				_timestamp		= DateTime.UtcNow;
			else
				_timestamp		= DateTime.Now;

			// DETECT_START and HEARTBEAT also add a fixed banner line to the screen; every event
			// goes to UDP with _eventData unchanged, empty or not.
			switch (_eventName)
			{
				case EventNames.DETECT_START:
					if (LogScreen != null)
						LogScreen.AddLine(string.Format("{0} -> {1}", _timestamp.ToString("yyyy-MM-dd HH:mm:ss"), "===================== DETECTING ====================="));
					if (LogUdp != null)
						LogUdp.AddMssString(_eventName, _eventData);
					break;
				case EventNames.HEARTBEAT:
					if (LogScreen != null)
						LogScreen.AddLine(string.Format("{0} -> {1}", _timestamp.ToString("yyyy-MM-dd HH:mm:ss"), "===================== SCANNING ====================="));
					if (LogUdp != null)
						LogUdp.AddMssString(_eventName, _eventData);
					break;
				default:
					if (LogUdp != null)
						LogUdp.AddMssString(_eventName, _eventData);
					break;
			}
			return;
		}

		#endregion
	}
}
