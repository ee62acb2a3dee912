/*
 * Runs a host on a PCAN bus. It first detects the readers and PBCs on the bus, then polls the
 * detected readers in a scan loop, and it answers UDP queries about the bus. The interface control
 * sends command lists and reports each finished command through CommandResultChanged. The handler
 * dispatches on the operation name and moves ConnectionSettings.RemotePCanAddr to the next target,
 * so that address, m_IsDetecting and m_CurrentScanningDevicePointer are the state every step
 * shares. The detect walk steps the address by 0x100 from the local address until it wraps back to
 * it, and then StartScanProcess begins the scan loop. UDP messages either read the detected lists,
 * send a single command through SendAndReceive, or go to the UdpMessageReceived subscriber.
 */
using System;
using System.Collections.Generic;
using caltatra.DevTools.Communication.Protocols.iIDv4;
using caltatra.DevTools.Communication.Protocols;
using caltatra.DevTools.Communication.InterfaceControl;
using caltatra.DevTools.Converter;
using caltatra.DevTools.HostControl;
using caltatra.DevTools.HostControl.Settings;

namespace caltatra.DevTools.Communication.PCanBusControl
{
	public class PCanBusController
	{
		public delegate void ReaderDetectedEventHandler(object sender, PCanBusReaderInformationEventArgs e);
		public delegate void PbcDetectedEventHandler(object sender, PCanBusPbcInformationEventArgs e);
		public delegate void ScanResultEventHandler(object sender, PCanBusScanInformationEventArgs e);
		/// <summary>
		/// The address argument is the remote address as it stands after the controller has handled
		/// the result, so it may already point at the next device.
		/// </summary>
		public delegate void CommandResultEventHandler(object sender, CommandResultEventArgs e, uint _pCanAddress);
		/// <summary>
		/// Only reached for UDP commands the controller does not handle itself; with several
		/// subscribers, the C# multicast call returns the last one's array.
		/// </summary>
		public delegate string[] UdpMessageReceivedEventHandler(string _udpCMD);

		public event ReaderDetectedEventHandler ReaderDetected;
		public event PbcDetectedEventHandler PbcDetected;
		public event ScanResultEventHandler ScanSuccess;
		public event CommandResultEventHandler CommandResult;
		public event UdpMessageReceivedEventHandler UdpMessageReceived;

		/// <summary>
		/// The counter must exceed this value, so the sixth counted restart failure calls
		/// SetModifyCommandPointer(1) and resets the count.
		/// </summary>
		private const int MaxRestartFail = 5;

		private InterfaceControl.InterfaceControl m_RFIDReader;
		/// <summary>
		/// True from Initialize until StartScanProcess; it decides whether NEXT_DEVICE walks bus
		/// addresses or cycles through ReaderDetectedList.
		/// </summary>
		private bool m_IsDetecting;

		private PCanSettings m_PCanSettings;
		public PCanProcessLogger ProcessLogger;
		
		private UdpListener m_UdpListener;

		/// <summary>
		/// Null until Initialize first runs, then cleared (not replaced) on each later detection;
		/// filled only from DETECT results.
		/// </summary>
		public List<PCanBusReaderInformationEventArgs> ReaderDetectedList;
		public List<PCanBusPbcInformationEventArgs> PbcDetectedList;
		/// <summary>
		/// Index into ReaderDetectedList while scanning, or into PbcDetectedList during the PBC
		/// part of a restart.
		/// </summary>
		private int m_CurrentScanningDevicePointer;
		/// <summary>
		/// Successful restarts never reset this count, so failures add up across restart runs until
		/// the limit is passed.
		/// </summary>
		private int m_RestartFailCounter;

        public uint LocalPcanAddress
        {
            get { return this.m_RFIDReader.ConnectionSettings.LocalPCanAddr; }
        }

		public PCanBusController(PCanSettings _pCanSettings, PCanLoggingSettings _pCanLoggingSettings, UdpListenerSettings _udpListenerSettings)
		{
			LEDControl.InitializeGPIO();

			// A null argument is replaced by default settings, so later code can read COMport_Name
			// and HostAddress_HEX.
			if (_pCanSettings == null)
			{
				_pCanSettings = new PCanSettings();
			}

			m_PCanSettings = _pCanSettings;
			// Trailing colons are stripped, so "COM3:" becomes "COM3" before the name is split
			// below.
			m_PCanSettings.COMport_Name = _pCanSettings.COMport_Name.TrimEnd(new char[] { ':' });

			ReaderConnectionSettings readerSettings = new ReaderConnectionSettings();
			readerSettings.IsPCanReader = true;
			readerSettings.LocalPCanAddr = Convert.ToUInt32(_pCanSettings.HostAddress_HEX, 16);
			// The first three characters are the port prefix and the rest must parse as an Int16,
			// e.g. "COM12" gives "COM" and 12; a name such as "COM" throws.
			readerSettings.PortPrefix = _pCanSettings.COMport_Name.Substring(0, 3);
			readerSettings.PortNumber = Int16.Parse(_pCanSettings.COMport_Name.Substring(3));
			readerSettings.PortType = 0;
			readerSettings.Baudrate = _pCanSettings.COMport_Baudrate;

			ProcessLogger = new PCanProcessLogger(_pCanLoggingSettings);

			// On failure the logger and any partly built interface are released and both LEDs
			// light for five seconds before the exception is rethrown; the UDP listener is not
			// created yet.
			try
			{
				InitializeInterfaceControl(readerSettings);
			}
			catch (Exception ex)
			{
				ProcessLogger.LogEvent("HOST_STARTUP_FAILED", String.Format("{0:X8}", readerSettings.LocalPCanAddr));
				ProcessLogger.Dispose();

				if(m_RFIDReader != null)
				{
					m_RFIDReader.Dispose();
				}

				LEDControl.TurnLEDon(LEDControl.LEDs.LEDGreen, TimeSpan.FromSeconds(5));
				LEDControl.TurnLEDon(LEDControl.LEDs.LEDRed, TimeSpan.FromSeconds(5));

				throw ex;
			}

			// The listener is created only after the port opened, and it receives the local
			// address.
			m_UdpListener = new UdpListener(_udpListenerSettings, readerSettings.LocalPCanAddr);
			m_UdpListener.MssUdpMessageReceived += new UdpListener.MssUdpMessageReceivedEventHandler(m_UdpListener_MssUdpMessageReceived);
			
			if(m_UdpListener.Enabled)
			{
				ProcessLogger.LogEvent("HOST_STARTUP", String.Format("{0:X8}/{1}", readerSettings.LocalPCanAddr, m_UdpListener.LocalPort));
			}
			else
			{
				ProcessLogger.LogEvent("HOST_STARTUP", String.Format("{0:X8}/NO-LISTENER", readerSettings.LocalPCanAddr));
			}

			// Started last, after all earlier steps succeeded; Dispose releases it.
			MemoryStatusChecker.Initialize();
		}

		public PCanBusController() : this(PCanSettings.Load(), PCanLoggingSettings.Load(), UdpListenerSettings.Load())
		{
		}

		/// <summary>
		/// Each member is null-checked because a failed constructor can leave some of them unset.
		/// </summary>
		public void Dispose()
		{
			if(m_RFIDReader != null)
			{
				m_RFIDReader.Dispose();
			}

			if(ProcessLogger != null)
			{
				ProcessLogger.Dispose();
			}

			if(m_UdpListener != null)
			{
				m_UdpListener.Dispose();			
			}

			MemoryStatusChecker.Dispose();
		}

		/// <summary>
		/// The port is opened before the handler is attached, and the handler is attached before
		/// the communication thread starts. A port that fails to open throws while m_RFIDReader is
		/// already assigned, so the constructor can dispose it.
		/// </summary>
		private void InitializeInterfaceControl(ReaderConnectionSettings _readerSettings)
		{
			m_RFIDReader = new InterfaceControl.InterfaceControl(_readerSettings);

			if(!m_RFIDReader.OpenPort())
			{
				throw new ArgumentException("Could not open port!");
			}

			m_RFIDReader.CommandResultChanged += new InterfaceControl.InterfaceControl.CommandResultEventHandler(m_RFIDReader_CommandResultChanged);
			m_RFIDReader.StartCommunicationThread(false);
		}

		private void m_RFIDReader_CommandResultChanged(object sender, CommandResultEventArgs e)
		{
			// Every exception is swallowed here, so no error from handling a result escapes to the
			// raiser of CommandResultChanged.
			try
			{
				// Result 0 is the success path; all other codes go to the failure switch below.
				if (e.Result == 0)
				{
					switch (e.OperationName)
					{
						// START_DETECT is the last entry of a restart list, so a finished restart
						// always begins a fresh detection.
						case "START_DETECT":
							Initialize();
							break;
						case "DETECT":
							// A PBC answer adds the PBC itself plus every module in its
							// ModuleInfoList as a reader. Subscriber exceptions are swallowed so
							// the lists and the log stay complete.
							if (PCanBusPbcInformationEventArgs.IsPbcInfo(e.Data.ToArray()))
							{
								PCanBusPbcInformationEventArgs pbcInfo = new PCanBusPbcInformationEventArgs(this.m_RFIDReader.ConnectionSettings.RemotePCanAddr, e.Data.ToArray());
								PbcDetectedList.Add(pbcInfo);

								ProcessLogger.LogSuccess("PBC_DETECT", pbcInfo);

								try { if (PbcDetected != null) { PbcDetected(this, pbcInfo); } }
								catch { }

								foreach (PCanBusReaderInformationEventArgs readerInfo in pbcInfo.ModuleInfoList)
								{
									ReaderDetectedList.Add(readerInfo);

									ProcessLogger.LogSuccess("READER_DETECT", readerInfo);

									try { if (ReaderDetected != null) { ReaderDetected(this, readerInfo); } }
									catch { }
								}
							}
							else
							{
								// A plain reader answer is recorded under the remote address that
								// was queried.
								PCanBusReaderInformationEventArgs readerInfo = new PCanBusReaderInformationEventArgs(this.m_RFIDReader.ConnectionSettings.RemotePCanAddr, e.Data.ToArray());
								ReaderDetectedList.Add(readerInfo);

								ProcessLogger.LogSuccess("READER_DETECT", readerInfo);

								try { if (ReaderDetected != null) { ReaderDetected(this, readerInfo); } }
								catch { }
							}
							break;
						case "SCAN":
							// Scan results are logged and raised but never stored.
							PCanBusScanInformationEventArgs scanInfo = new PCanBusScanInformationEventArgs(this.m_RFIDReader.ConnectionSettings.RemotePCanAddr, e.Data.ToArray());

							ProcessLogger.LogSuccess("SCAN", scanInfo);

							try { if (ScanSuccess != null) { ScanSuccess(this, scanInfo); } }
							catch { }
							break;
						// Completion of the single heartbeat command only writes a heartbeat log
						// entry.
						case "NO READER - SEND HEARTBEAT":
							SendHeartbeat();
							break;
						case "RESTART":
							// A restart answer that does not match the expected bytes counts as a
							// failure even though Result is 0.
							if (e.CompareOK == false)
							{
								m_RestartFailCounter++;

								if (m_RestartFailCounter > MaxRestartFail)
								{
									this.m_RFIDReader.SetModifyCommandPointer(1);
									m_RestartFailCounter = 0;
								}
							}
							break;
						case "RESTART_READERS_COMPLETED":
							// The pointer is set to -1 so the increment in SelectNextPbc lands on
							// index 0, and the PBC restart commands go to the first PBC.
							m_CurrentScanningDevicePointer = -1;
							SelectNextPbc();
							break;
						case "NEXT_DEVICE":
							// SelectNextDevice can end detection and call StartScanProcess, so the
							// log entry is chosen after it has run.
							SelectNextDevice();

							if (m_IsDetecting)
							{
								ProcessLogger.LogSuccess("NEXT_DEVICE_DETECT", null);
							}
							else
							{
								ProcessLogger.LogSuccess("NEXT_DEVICE_SCAN", null);
							}
							break;
						case "NEXT_DEVICE_PBC":
							SelectNextPbc();

							ProcessLogger.LogSuccess("NEXT_DEVICE_DETECT", null);
							break;
					}
				}
				else
				{
					switch (e.Result)
					{
						// Code 0x3F and every unlisted code take the same path.
						case 0x3F:
						default:
							switch (e.OperationName)
							{
								case "DETECT":
									ProcessLogger.LogFail("READER_DETECT", null);
									break;
								case "SCAN":
									ProcessLogger.LogFail("SCAN", null);
									break;
								case "RESTART":
									m_RestartFailCounter++;

									if (m_RestartFailCounter > MaxRestartFail)
									{
										this.m_RFIDReader.SetModifyCommandPointer(1);
										m_RestartFailCounter = 0;
									}
									break;
							}
							break;
						// Same as the default path, except a failed DETECT is not logged.
						case 0x60:
							switch (e.OperationName)
							{
								case "SCAN":
									ProcessLogger.LogFail("SCAN", null);
									break;
								case "RESTART":
									m_RestartFailCounter++;

									if (m_RestartFailCounter > MaxRestartFail)
									{
										this.m_RFIDReader.SetModifyCommandPointer(1);
										m_RestartFailCounter = 0;
									}
									break;
							}
							break;
						case 0xFE:
							// Code 0xFE restarts the current phase: a full restart and
							// re-detection while detecting, or a fresh scan loop from the first
							// reader while scanning.
							if (m_IsDetecting)
							{
								RestartAndInitialize();
							}
							else
							{
								StartScanProcess();
							}
							break;
					}
				}

				// Raised for successes and failures alike, after the internal handling above.
				try { if (CommandResult != null) { CommandResult(this, e, this.m_RFIDReader.ConnectionSettings.RemotePCanAddr); } }
				catch { }
			}
			catch { }
		}

		/// <summary>
		/// Resets the lists and starts a repeating DETECT / NEXT_DEVICE loop that walks bus
		/// addresses until SelectNextDevice switches to scanning.
		/// </summary>
		public void Initialize()
		{
			if (ReaderDetectedList != null)
			{
				ReaderDetectedList.Clear();
			}
			else
			{
				ReaderDetectedList = new List<PCanBusReaderInformationEventArgs>();
			}

			if (PbcDetectedList != null)
			{
				PbcDetectedList.Clear();
			}
			else
			{
				PbcDetectedList = new List<PCanBusPbcInformationEventArgs>();
			}

			List<Command> commandList = new List<Command>();

			commandList.Add(new Command("DETECT",
										m_RFIDReader.getv4Command(0x10, Reader_CMDs.SpcTrigger, PcanBusDataTriggerBytes.DETECT),
										null,
										new CommandInfo.ErrorHandling(false, true, true)));
			commandList.Add(new Command("NEXT_DEVICE"));
			commandList.Add(new Command("REPEAT_ALL"));

			// Must be set before sending so the first NEXT_DEVICE walks addresses instead of
			// indexing the cleared list.
			m_IsDetecting = true;

			ProcessLogger.LogEvent("DETECT_START", String.Format("{0:X8}", this.m_RFIDReader.ConnectionSettings.LocalPCanAddr));

			// For example, a local address of 0x12340000 starts detection at 0x12340100.
			this.m_RFIDReader.ConnectionSettings.RemotePCanAddr = this.m_RFIDReader.ConnectionSettings.LocalPCanAddr + 0x100; // Start with first Reader 
			this.m_RFIDReader.StartSendingCommands(commandList);
		}

		/// <summary>
		/// Builds one command list: RESTART plus NEXT_DEVICE for each reader,
		/// RESTART_READERS_COMPLETED, RESTART plus NEXT_DEVICE_PBC for each PBC,
		/// RESTART_PBCs_COMPLETED, RESTART_COMPLETED and START_DETECT. Two readers and one PBC give
		/// 10 commands, and the last one starts a new detection.
		/// </summary>
		public void RestartAndInitialize()
		{
			List<Command> commandList = new List<Command>();

			if (ReaderDetectedList != null && ReaderDetectedList.Count > 0)
			{
				try
				{
					foreach (PCanBusReaderInformationEventArgs readerInfo in ReaderDetectedList)
					{
						// The Compare bytes are the expected answer; a mismatch makes CompareOK
						// false, which the handler counts as a failure.
						commandList.Add(new Command("RESTART",
								m_RFIDReader.getv4Command(0x10, Reader_CMDs.SpcTrigger, PcanBusDataTriggerBytes.RESTART),
								null,
								null,
								new CommandInfo.Compare(new byte[] { 0x00, 0x01, 0x00 })));
						commandList.Add(new Command("NEXT_DEVICE"));
					}
				}
				catch { }

				commandList.Add(new Command("RESTART_READERS_COMPLETED"));
			}

			if (PbcDetectedList != null && PbcDetectedList.Count > 0)
			{
				try
				{
					foreach (PCanBusPbcInformationEventArgs pbcInfo in PbcDetectedList)
					{
						commandList.Add(new Command("RESTART",
								m_RFIDReader.getv4Command(0x10, Reader_CMDs.SpcTrigger, PcanBusDataTriggerBytes.RESTART),
								null,
								null,
								new CommandInfo.Compare(new byte[] { 0x00, 0x01, 0x00 })));

						commandList.Add(new Command("NEXT_DEVICE_PBC"));
					}
				}
				catch { }

				commandList.Add(new Command("RESTART_PBCs_COMPLETED"));
			}

			commandList.Add(new Command("RESTART_COMPLETED"));
			commandList.Add(new Command("START_DETECT"));

			// The first restart goes to reader 0; with no readers the remote address is left as it
			// was.
			this.m_CurrentScanningDevicePointer = 0;
			if(ReaderDetectedList != null && ReaderDetectedList.Count > 0)
			{
				this.m_RFIDReader.ConnectionSettings.RemotePCanAddr = ReaderDetectedList[m_CurrentScanningDevicePointer].PCanAddress;
			}

			m_RFIDReader.StartSendingCommands(commandList);
		}

		/// <summary>
		/// Goes straight to scanning with whatever the lists currently hold.
		/// </summary>
		public void SkipDetect()
		{
			StartScanProcess();
		}

		/// <summary>
		/// Skip settings change only the in-memory settings and take effect on the next detection
		/// walk; MaxNumDevices 0 means no limit.
		/// </summary>
		public void SkipDetect_ClearInformation()
		{
			m_PCanSettings.DetectSkip.AddressSkipList.Clear();
			m_PCanSettings.DetectSkip.MaxNumDevices = 0;
		}

		public void SkipDetect_AddSkipAddresses(byte _PCanFirstSkip, byte _PCanLastSkip)
		{
			m_PCanSettings.DetectSkip.AddressSkipList.Add(new PCanSettings.AddressSkip(_PCanFirstSkip, _PCanLastSkip));
		}

		public void SkipDetect_SetMaxDevices(int _maxNumDevices)
		{
			m_PCanSettings.DetectSkip.MaxNumDevices = _maxNumDevices;
		}

		private void StartScanProcess()
		{
			m_IsDetecting = false;

			// A null argument tells ReaderDetected subscribers that detection is over.
			try { if (ReaderDetected != null) { ReaderDetected(this, null); } }
			catch { }

			SendHeartbeat();

			List<Command> commandList = new List<Command>();

			// With readers, SCAN / NEXT_DEVICE / REPEAT_ALL cycles through them with up to 2000
			// per scan. Without readers, one heartbeat command with a fixed 5000 wait is sent.
			if (ReaderDetectedList.Count > 0)
			{
				commandList.Add(new Command("SCAN",
										m_RFIDReader.getv4Command(0x10, Reader_CMDs.SpcTrigger, PcanBusDataTriggerBytes.SCAN),
										new CommandInfo.MaxWaitTime(2000),
										new CommandInfo.ErrorHandling(false, true, true)));
				commandList.Add(new Command("NEXT_DEVICE"));
				commandList.Add(new Command("REPEAT_ALL"));

				this.m_CurrentScanningDevicePointer = 0;
				this.m_RFIDReader.ConnectionSettings.RemotePCanAddr = ReaderDetectedList[m_CurrentScanningDevicePointer].PCanAddress;

				this.m_RFIDReader.StartSendingCommands(commandList);
			}
			else
			{
				commandList.Add(new Command(
					"NO READER - SEND HEARTBEAT",
					null,
					new CommandInfo.FixedWaitTime(5000),
					new CommandInfo.ErrorHandling(false, false, false)));

				this.m_RFIDReader.StartSendingCommands(commandList);
			}
		}

		private void SelectNextDevice()
		{
			if (m_IsDetecting)
			{
				//Stopp sending after Max Number of Devices. Goto Local Master.
				if (this.m_PCanSettings.DetectSkip.MaxNumDevices > 0)
				{
					if (ReaderDetectedList.Count >= this.m_PCanSettings.DetectSkip.MaxNumDevices)
					{
						this.m_RFIDReader.ConnectionSettings.RemotePCanAddr = this.m_RFIDReader.ConnectionSettings.LocalPCanAddr;
						StartScanProcess();
						return;
					}
				}

				this.m_RFIDReader.ConnectionSettings.RemotePCanAddr = GetNextDetectDeviceAddress(this.m_RFIDReader.ConnectionSettings.RemotePCanAddr);

				// GetNextDetectDeviceAddress returns the local address once the walk is exhausted,
				// which ends detection.
				if (this.m_RFIDReader.ConnectionSettings.RemotePCanAddr == this.m_RFIDReader.ConnectionSettings.LocalPCanAddr)
				{
					StartScanProcess();
				}
			}
			else
			{
				// Wraps to 0 after the last reader and logs a heartbeat once per full pass, e.g.
				// with 3 readers the pointer goes 2 to 3 and resets to 0.
				this.m_CurrentScanningDevicePointer++;

				if (m_CurrentScanningDevicePointer > ReaderDetectedList.Count - 1)
				{
					this.m_CurrentScanningDevicePointer = 0;

					SendHeartbeat();
				}

				if (ReaderDetectedList.Count > 0)
				{
					this.m_RFIDReader.ConnectionSettings.RemotePCanAddr = ReaderDetectedList[m_CurrentScanningDevicePointer].PCanAddress;
				}
				else
				{
					this.m_RFIDReader.ConnectionSettings.RemotePCanAddr = this.m_RFIDReader.ConnectionSettings.LocalPCanAddr;
				}
			}
		}

		/// <summary>
		/// Bits 8 to 15 of the address are the device number, and the top 16 bits must match the
		/// local address. From 0x12340200 the next address is 0x12340300, and a skip range of 3 to
		/// 5 moves it on to 0x12340600. Ranges are checked once each in list order, and a range
		/// whose start is above the current device number is ignored. Going past device 0xFF
		/// changes the top half, so the local address is returned.
		/// </summary>
		private uint GetNextDetectDeviceAddress(uint _lastAddr)
		{
			uint nextAddr = this.m_RFIDReader.ConnectionSettings.RemotePCanAddr + 0x100;

			//Check for skippable address
			if (m_PCanSettings.DetectSkip.AddressSkipList.Count > 0)
			{
				foreach (PCanSettings.AddressSkip addrSkip in m_PCanSettings.DetectSkip.AddressSkipList)
				{
					if ((byte)((nextAddr & 0x0000FF00) >> 8) >= addrSkip.GetFirstToSkip())
					{
						while ((byte)((nextAddr & 0x0000FF00) >> 8) <= addrSkip.GetLastToSkip() && (nextAddr & 0xFFFF0000) == (this.m_RFIDReader.ConnectionSettings.LocalPCanAddr & 0xFFFF0000))
						{
							nextAddr += 0x00000100;
						}
					}
				}
			}

			//Check of end of PBCs
			if ((nextAddr & 0xFFFF0000) != (this.m_RFIDReader.ConnectionSettings.LocalPCanAddr & 0xFFFF0000))
			{
				nextAddr = this.m_RFIDReader.ConnectionSettings.LocalPCanAddr;
			}

			return nextAddr;
		}

		/// <summary>
		/// Wraps to index 0 past the end; an empty list points the bus at the local address.
		/// </summary>
		private void SelectNextPbc()
		{
			this.m_CurrentScanningDevicePointer++;

			if (m_CurrentScanningDevicePointer > PbcDetectedList.Count - 1)
			{
				this.m_CurrentScanningDevicePointer = 0;
			}

			if (PbcDetectedList.Count > 0)
			{
				this.m_RFIDReader.ConnectionSettings.RemotePCanAddr = PbcDetectedList[m_CurrentScanningDevicePointer].PCanAddress;
			}
			else
			{
				this.m_RFIDReader.ConnectionSettings.RemotePCanAddr = this.m_RFIDReader.ConnectionSettings.LocalPCanAddr;
			}
		}

		/// <summary>
		/// Only writes a log entry, carrying the listener port or NO-LISTENER; nothing is sent on
		/// the bus.
		/// </summary>
		private void SendHeartbeat()
		{			
			if(m_UdpListener.Enabled)
			{
				ProcessLogger.LogEvent("HOST_HEARTBEAT", String.Format("{0:X8}/{1}", this.m_RFIDReader.ConnectionSettings.LocalPCanAddr, m_UdpListener.LocalPort));
			}
			else
			{
				ProcessLogger.LogEvent("HOST_HEARTBEAT", String.Format("{0:X8}/NO-LISTENER", this.m_RFIDReader.ConnectionSettings.LocalPCanAddr));
			}
		}

		/// <summary>
		/// Answers are arrays of strings in pairs: the command name with a value, or a tag with a
		/// data string.
		/// </summary>
		private string[] m_UdpListener_MssUdpMessageReceived(string _udpCMD, string _pCanMessage)
		{
			List<string> answerList = new List<string>();

			// The answer holds the command name and the local address, then a PBC_DETECT pair for
			// each PBC and a READER_DETECT pair for each reader.
			if(_udpCMD == "SYS HW" || _udpCMD == "GET_BUS_INFO")
			{
				answerList.Add(_udpCMD);
				answerList.Add(String.Format("{0:X8}", this.m_RFIDReader.ConnectionSettings.LocalPCanAddr));

				if(this.PbcDetectedList != null)
				{
					foreach(PCanBusPbcInformationEventArgs pbc in this.PbcDetectedList)
					{
						answerList.Add("PBC_DETECT");
						answerList.Add(pbc.GetUdpString());
					}
				}

				if(this.ReaderDetectedList != null)
				{
					foreach(PCanBusReaderInformationEventArgs reader in this.ReaderDetectedList)
					{
						answerList.Add("READER_DETECT");
						answerList.Add(reader.GetUdpString());
					}
				}

				return answerList.ToArray();
			}
			else if(_udpCMD == "RESTART_BUS")
			{
				// The answer is built after RestartAndInitialize returns and carries only the
				// local address.
				RestartAndInitialize();

				answerList.Add(_udpCMD);
				answerList.Add(String.Format("{0:X8}", this.m_RFIDReader.ConnectionSettings.LocalPCanAddr));

				return answerList.ToArray();
			}
			else if (_udpCMD == "BUS_CMD")
			{
				// The message is a hex string whose first 8 characters are the target address; the
				// whole string is sent as the command bytes.
				Command commandIn = new Command(_udpCMD, HEXString.ToByteArray(_pCanMessage));
				CommandResultEventArgs cmdResultEventArgs = this.m_RFIDReader.SendAndReceive(commandIn, UInt32.Parse(_pCanMessage.Substring(0, 8), System.Globalization.NumberStyles.HexNumber));

				answerList.Add(_udpCMD);
				if (cmdResultEventArgs != null && cmdResultEventArgs.RawAnswer != null)
				{
					// The first two 8-character fields are swapped, e.g. "AAAAAAAABBBBBBBB..."
					// answers with "BBBBBBBBAAAAAAAA" followed by the raw answer in hex.
					answerList.Add(_pCanMessage.Substring(8, 8) + _pCanMessage.Substring(0, 8) + HEXString.FromByteArray(ASCII_Bytes.FromByteArray(cmdResultEventArgs.RawAnswer)));
				}

				// With no answer the list holds only the command name, so an empty string keeps
				// the pair count even.
				if (answerList.Count % 2 != 0)
				{
					answerList.Add("");
				}

				return answerList.ToArray();
			}
			else if (_udpCMD == "SET_FRIENDLY_NAME")
			{
				// The message is "address,name". The name is cut or padded to exactly 16
				// characters ("Dock" gets 12 spaces) and follows three fixed prefix bytes in an
				// 0xE2 command sent to that address. Only Result 0 produces an answer; otherwise
				// null is returned.
				string[] valArrayASCII = _pCanMessage.Split(new char[] { ',' });
				List<byte> dataBytes = new List<byte>();

				dataBytes.AddRange(new byte[] {0x00, 0x08, 0x10});

				if (valArrayASCII[1].Length > 16)
				{
					valArrayASCII[1] = valArrayASCII[1].Substring(0, 16);
				}

				while (valArrayASCII[1].Length < 16)
				{
					valArrayASCII[1] += " ";
				}

				dataBytes.AddRange(ASCII.ToByteArray(valArrayASCII[1]));

				Command commandIn = new Command(_udpCMD, ProtocolCommands.getPCanCommand(UInt32.Parse(valArrayASCII[0], System.Globalization.NumberStyles.HexNumber), this.m_RFIDReader.ConnectionSettings.LocalPCanAddr, ProtocolCommands.get3000Command(0xE2, dataBytes.ToArray(), true)));
				CommandResultEventArgs cmdResultEventArgs = this.m_RFIDReader.SendAndReceive(commandIn, UInt32.Parse(valArrayASCII[0], System.Globalization.NumberStyles.HexNumber));

				if (cmdResultEventArgs != null && cmdResultEventArgs.Result == 0)
				{
					answerList.Add(_udpCMD);
					answerList.Add(valArrayASCII[0] + "," + valArrayASCII[1]);

					return answerList.ToArray();
				}
			}
			else if (_udpCMD == "SET_LOCATION_NAME")
			{
				string[] valArrayASCII = _pCanMessage.Split(new char[] { ',' });
				List<byte> dataBytes = new List<byte>();

				// Identical to SET_FRIENDLY_NAME except for the third prefix byte.
				dataBytes.AddRange(new byte[] { 0x00, 0x08, 0x20 });

				if (valArrayASCII[1].Length > 16)
				{
					valArrayASCII[1] = valArrayASCII[1].Substring(0, 16);
				}

				while (valArrayASCII[1].Length < 16)
				{
					valArrayASCII[1] += " ";
				}

				dataBytes.AddRange(ASCII.ToByteArray(valArrayASCII[1]));

				Command commandIn = new Command(_udpCMD, ProtocolCommands.getPCanCommand(UInt32.Parse(valArrayASCII[0], System.Globalization.NumberStyles.HexNumber), this.m_RFIDReader.ConnectionSettings.LocalPCanAddr, ProtocolCommands.get3000Command(0xE2, dataBytes.ToArray(), true)));
				CommandResultEventArgs cmdResultEventArgs = this.m_RFIDReader.SendAndReceive(commandIn, UInt32.Parse(valArrayASCII[0], System.Globalization.NumberStyles.HexNumber));

				if (cmdResultEventArgs != null && cmdResultEventArgs.Result == 0)
				{
					answerList.Add(_udpCMD);
					answerList.Add(valArrayASCII[0] + "," + valArrayASCII[1]);

					return answerList.ToArray();
				}
			}
			else
			{
				// Unknown commands go to the UdpMessageReceived subscriber; a subscriber exception
				// yields null.
				try
				{
					if (UdpMessageReceived != null)
					{
						return UdpMessageReceived(_udpCMD);
					}
				}
				catch { }
			}

			// Reached when a name-setting command failed or no subscriber is attached.
			return null;
		}
	}
}
