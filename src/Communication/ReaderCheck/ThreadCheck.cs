/*
 * Detects a reader on a port by sending an identification request, polling for the reply on a
 * dedicated worker thread, and reporting progress and the parsed result through two events.
 * StartChecking hands the worker a RequestInfo under m_requestLock. The worker builds and writes
 * the request with SendRequest, waits for a PCan echo where needed, and collects incoming bytes.
 * It hands them to CheckAnswer, which scans for a frame whose checksum passes CheckCRC. An answer
 * starting with byte 2 triggers a second hardware-info request whose reply is merged into the
 * result. On completion the worker closes the port and clears the request, so each check needs a
 * new StartChecking call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using caltatra.DevTools.Communication.PCanBusControl;
using caltatra.DevTools.Communication.Protocols;
using caltatra.DevTools.Communication.ReaderCheck;
using caltatra.DevTools.Communication.ReaderCheck.Parameters;
using caltatra.DevTools.Communication.SerialPort;

namespace caltatra.DevTools.Communication.ReaderCheck
{
	/// <summary>
	/// Runs one background worker for the lifetime of the object. StartChecking, Cancel and Dispose
	/// only set volatile flags, and the worker polls them, so none of these calls touch the port
	/// themselves; StartChecking waits only while the worker ends a completed check.
	/// </summary>
	public class ThreadCheck
	{
		public delegate void ResultChangedEventHandler(ResultInfo _result);

		public delegate void StatusEventHandler(StatusEventArgs _status);

		/// <summary>
		/// Both handlers are invoked from Thread_CheckAnswer, so subscribers run on the worker
		/// thread, and any exception they throw is swallowed.
		/// </summary>
		private ResultChangedEventHandler m_resultChanged;

		private StatusEventHandler m_statusChanged;

		/// <summary>
		/// Set once by Dispose; the worker tests it between steps, leaves its loop, then closes the
		/// port if it is still open.
		/// </summary>
		private volatile bool m_dispose = false;

		/// <summary>
		/// True from StartChecking until the worker completes or cancels a check; it is re-tested
		/// after each blocking step so a cancel stops a check midway.
		/// </summary>
		private volatile bool m_checking = false;

		/// <summary>
		/// Set by Cancel and reset only when the worker reaches its idle branch, after it has
		/// already closed the port and cleared m_checking.
		/// </summary>
		private volatile bool m_cancelChecking = false;

		/// <summary>
		/// Written by StartChecking and set to null by the worker on completion, both under
		/// m_requestLock.
		/// </summary>
		private volatile RequestInfo m_reqInfo = null;

		/// <summary>
		/// Only used when the request protocol is 255: StartChecking sets 3, so the sends alternate
		/// 4, 3, 4, … on each resend.
		/// </summary>
		private volatile int m_autoProtocol;

		private readonly object m_requestLock = new object();

		private Thread m_checkThread;

		/// <summary>
		/// MethodImplOptions.Synchronized locks the instance during add and remove, so concurrent
		/// subscriptions don't overwrite each other's combined delegate.
		/// </summary>
		public event StatusEventHandler StatusChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_statusChanged = (StatusEventHandler)Delegate.Combine(m_statusChanged, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_statusChanged = (StatusEventHandler)Delegate.Remove(m_statusChanged, value);
			}
		}

		public event ResultChangedEventHandler ResultChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_resultChanged = (ResultChangedEventHandler)Delegate.Combine(m_resultChanged, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_resultChanged = (ResultChangedEventHandler)Delegate.Remove(m_resultChanged, value);
			}
		}

		/// <summary>
		/// The worker starts at construction and idles until StartChecking. IsBackground isn't set,
		/// so the thread keeps the process alive until Dispose lets its loop end.
		/// </summary>
		public ThreadCheck()
		{
			m_checkThread = new Thread(() => Thread_CheckAnswer());
			m_checkThread.Priority = ThreadPriority.BelowNormal;
			m_checkThread.Name = "CheckThread";
			try
			{
				m_checkThread.Start();
				Tracer.WriteLine("Started CheckThread");
			}
			catch
			{
				// Any failure to start is rethrown as a plain Exception, and the original
				// exception is not attached.
				throw new Exception("Error starting check Thread");
			}
		}

		private void CheckThread_ReaderDetected(ResultInfo _result)
		{
			Tracer.WriteLine(_result.ToString());
		}

		public void Dispose()
		{
			// Returns at once; the worker notices the flag after its current sleep or wait, which
			// can be up to about a second in the hardware-info wait.
			m_dispose = true;
		}

		public void Cancel()
		{
			m_cancelChecking = true;
		}

		public void StartChecking(RequestInfo _reqInfo)
		{
			lock (m_requestLock)
			{
				// All three fields are set together under the lock, so the worker's completion
				// block can't null m_reqInfo between them.
				m_reqInfo = _reqInfo;
				m_autoProtocol = 3;
				m_checking = true;
			}
		}

		private void Thread_CheckAnswer()
		{
			// Reads are limited to this 256-byte buffer; a larger backlog is discarded and the
			// request resent, as handled below.
			byte[] readBuffer = new byte[256];
			int bytesRead;
			// Collects bytes across loop passes, so a reply split over several reads is parsed as
			// a whole once complete.
			List<byte> received = new List<byte>();
			int waitCount = 0;
			byte[] request = null;
			bool sendRequest = true;
			byte[] answer = null;
			try
			{
				while (!m_dispose)
				{
					// Idle state: a pending cancel is cleared here, so a Cancel issued while
					// nothing runs has no lasting effect.
					if (!m_checking)
					{
						if (m_cancelChecking)
						{
							m_cancelChecking = false;
						}
						Thread.Sleep(500);
						continue;
					}
					if (m_reqInfo == null)
					{
						Thread.Sleep(200);
						continue;
					}
					if (m_reqInfo.SerialPort == null)
					{
						Thread.Sleep(500);
						continue;
					}
					// Closing the port and clearing m_checking is enough to stop the check; the
					// following checks see m_checking false and skip to the next pass.
					if (m_cancelChecking)
					{
						if (m_reqInfo.SerialPort.IsOpen)
						{
							m_reqInfo.SerialPort.Close();
						}
						m_checking = false;
						sendRequest = true;
					}
					if (sendRequest)
					{
						// Stale bytes from an earlier attempt are dropped before sending, so they
						// can't be mistaken for the answer.
						ClearInBuffer();
						if (m_dispose || !m_checking)
						{
							continue;
						}
						try
						{
							// Handler exceptions are caught so a faulty subscriber can't end the
							// worker loop.
							if (m_statusChanged != null)
							{
								m_statusChanged(new StatusEventArgs(CheckStatus.RUNNING, "Sending request"));
							}
						}
						catch
						{
						}
						if (m_reqInfo.Protocol == 255)
						{
							// Example: the first auto send toggles 3 to 4, the next resend toggles
							// back to 3.
							m_autoProtocol = (m_autoProtocol == 3) ? 4 : 3;
							request = SendRequest(m_autoProtocol, m_reqInfo);
						}
						else
						{
							request = SendRequest(m_reqInfo.Protocol, m_reqInfo);
						}
						Tracer.WriteLine("CheckAnswerThread: Request Sent");
						// On PCan the written bytes come back on the port first. The code polls
						// every 10 ms for up to 400 ms until request.Length bytes are buffered,
						// then compares them byte by byte. On a timeout or mismatch sendRequest
						// stays true, so the request is rebuilt and resent.
						if (m_reqInfo.IsPCan)
						{
							DateTime sentAt = DateTime.Now;
							while (m_reqInfo.SerialPort.BytesToRead < request.Length && (DateTime.Now - sentAt).TotalMilliseconds < 400.0)
							{
								Thread.Sleep(10);
							}
							bool echoOk = false;
							if (m_reqInfo.SerialPort.BytesToRead >= request.Length)
							{
								int echoLength = m_reqInfo.SerialPort.Read(readBuffer, 0, request.Length);
								echoOk = echoLength == request.Length;
								if (echoOk)
								{
									for (int i = 0; i < echoLength; i++)
									{
										if (readBuffer[i] != request[i])
										{
											echoOk = false;
											break;
										}
									}
								}
							}
							if (!echoOk)
							{
								Tracer.WriteLine("CheckAnswerThread: No echo received after 400ms (or wrong bytes received) -> Resend Request");
								try
								{
									if (m_statusChanged != null)
									{
										m_statusChanged(new StatusEventArgs(CheckStatus.NO_ANSWER, "Sending request again!"));
									}
								}
								catch
								{
								}
								Thread.Sleep(100);
								continue;
							}
						}
						// Counters reset only after a successful send (and echo), so the reply
						// wait starts fresh.
						waitCount = 0;
						received.Clear();
						sendRequest = false;
					}
					if (m_dispose || !m_checking)
					{
						continue;
					}
					if (!m_reqInfo.SerialPort.IsOpen)
					{
						Thread.Sleep(300);
						continue;
					}
					if (m_reqInfo.SerialPort.BytesToRead > 0)
					{
						if (m_dispose || !m_checking)
						{
							continue;
						}
						// Nothing is read here; the next pass's ClearInBuffer discards the backlog
						// before resending.
						if (m_reqInfo.SerialPort.BytesToRead > readBuffer.Length)
						{
							sendRequest = true;
							Tracer.WriteLine("CheckAnswerThread: Too much bytes to read! --> resend");
						}
						else
						{
							bytesRead = m_reqInfo.SerialPort.Read(readBuffer, 0, m_reqInfo.SerialPort.BytesToRead);
							if (bytesRead > 0)
							{
								Tracer.WriteLine("CheckAnswerThread: Bytes read:" + bytesRead);
								for (int i = 0; i < bytesRead; i++)
								{
									received.Add(readBuffer[i]);
								}
								// CheckAnswer rescans everything collected so far and returns null
								// until a complete frame with a valid checksum is present.
								answer = CheckAnswer(received.ToArray(), m_reqInfo.IsPCan, m_reqInfo.IsUdpTcp);
								if (answer != null)
								{
									Tracer.WriteLine("CheckAnswerThread: Reader ID Answer OK");
									if (m_dispose || !m_checking)
									{
										continue;
									}
									// Builds the result from the identification answer alone; the
									// hardware-info answer, if it arrives, is added afterwards.
									ResultInfo resultInfo = ResultInfo.GetFromReaderID(answer, m_reqInfo.Protocol, m_reqInfo.Frequency, m_reqInfo.SerialPort is USBSerialPort, m_reqInfo.IsBT);
									// A leading byte 2 matches the frame format handled by case 2
									// in CheckAnswer; only such answers get the follow-up request.
									if (answer[0] == 2)
									{
										Tracer.WriteLine("CheckAnswerThread: Prot v4 -> Send GetHWInfo");
										ClearInBuffer();
										List<byte> hwInfoRequest = new List<byte>();
										hwInfoRequest.AddRange(new byte[9] { 2, 68, 0, 7, 16, 40, 255, 1, 0 });
										// The CRC is computed over the nine fixed bytes and
										// appended, then the frame is wrapped for PCan or UDP
										// exactly as in SendRequest.
										hwInfoRequest.AddRange(Checksum.GetCRC16(hwInfoRequest));
										if (m_reqInfo.IsPCan)
										{
											byte[] pCanCommand = ProtocolCommands.getPCanCommand(m_reqInfo.PCanRemote, m_reqInfo.PCanRemote & 0xFFFF00FF, hwInfoRequest.ToArray());
											hwInfoRequest.Clear();
											hwInfoRequest.AddRange(pCanCommand);
										}
										if (m_reqInfo.IsUdpTcp)
										{
											byte[] pCanCommand = ProtocolCommands.getPCanCommand(m_reqInfo.PCanRemote, m_reqInfo.PCanRemote & 0xFFFF00FF, hwInfoRequest.ToArray());
											byte[] udpCommand = ProtocolCommands.getUdpCommand(m_reqInfo.RemoteIP, m_reqInfo.LocalIP, m_reqInfo.LocalPort.ToString(), m_reqInfo.RemotePort.ToString(), null, pCanCommand);
											hwInfoRequest.Clear();
											hwInfoRequest.AddRange(udpCommand);
										}
										if (m_dispose || !m_checking)
										{
											continue;
										}
										// The identification bytes are dropped so that only the
										// hardware-info reply is parsed next.
										received.Clear();
										waitCount = 0;
										m_reqInfo.SerialPort.Write(hwInfoRequest.ToArray(), 0, hwInfoRequest.Count);
										Tracer.WriteLine("CheckAnswerThread: GetHWInfo Sent");
										if (m_reqInfo.IsPCan)
										{
											DateTime sentAt = DateTime.Now;
											while (m_reqInfo.SerialPort.BytesToRead < hwInfoRequest.Count && (DateTime.Now - sentAt).TotalMilliseconds < 400.0)
											{
												Thread.Sleep(10);
											}
											bool echoOk = false;
											if (m_reqInfo.SerialPort.BytesToRead >= hwInfoRequest.Count)
											{
												int echoLength = m_reqInfo.SerialPort.Read(readBuffer, 0, hwInfoRequest.Count);
												echoOk = echoLength == hwInfoRequest.Count;
												if (echoOk)
												{
													for (int i = 0; i < echoLength; i++)
													{
														if (readBuffer[i] != hwInfoRequest[i])
														{
															echoOk = false;
															break;
														}
													}
												}
											}
											// Without an echo the check still succeeds: the
											// identification result is reported and the check ends
											// exactly like a normal completion.
											if (!echoOk)
											{
												Tracer.WriteLine("CheckAnswerThread: No echo (of HW Info) received after 400ms (or wrong bytes received) -> Send Result ReaderID Only");
												try
												{
													if (m_statusChanged != null)
													{
														m_statusChanged(new StatusEventArgs(CheckStatus.COMPLETED, "Reader Found"));
													}
												}
												catch
												{
												}
												try
												{
													if (m_resultChanged != null)
													{
														m_resultChanged(resultInfo);
													}
												}
												catch
												{
												}
												lock (m_requestLock)
												{
													m_checking = false;
													m_reqInfo.SerialPort.Close();
													m_reqInfo = null;
												}
												sendRequest = true;
												Tracer.WriteLine("CheckAnswerThread: Procedure completed");
												continue;
											}
										}
										// Waits for at least 21 buffered bytes: 50 ms, then up to
										// 20 further polls of 50 ms (waitCount reaching 20), about
										// 1.05 s in total. If fewer bytes arrive, whatever is
										// buffered is still parsed.
										Thread.Sleep(50);
										while (m_reqInfo.SerialPort.BytesToRead < 21)
										{
											Thread.Sleep(50);
											waitCount++;
											if (waitCount > 19 || m_dispose || !m_checking)
											{
												break;
											}
										}
										if (m_dispose || !m_checking)
										{
											continue;
										}
										// If more than 256 bytes are buffered, the hardware-info
										// read is skipped and the result is reported without it.
										if (readBuffer.Length >= m_reqInfo.SerialPort.BytesToRead)
										{
											bytesRead = m_reqInfo.SerialPort.Read(readBuffer, 0, m_reqInfo.SerialPort.BytesToRead);
											if (bytesRead > 0)
											{
												Tracer.WriteLine("CheckAnswerThread: Bytes read:" + bytesRead);
												for (int i = 0; received.Count < bytesRead; i++)
												{
													received.Add(readBuffer[i]);
												}
												answer = CheckAnswer(received.ToArray(), m_reqInfo.IsPCan, m_reqInfo.IsUdpTcp);
												if (answer != null)
												{
													Tracer.WriteLine("CheckAnswerThread: GetHWInfo Answer OK");
													// Protocol 255 (auto) is passed as a flag so the
													// result can apply the hardware info accordingly.
													resultInfo.SetGetHWInfo(answer, m_reqInfo.Protocol == 255);
												}
											}
										}
									}
									if (m_dispose || !m_checking)
									{
										continue;
									}
									try
									{
										if (m_statusChanged != null)
										{
											m_statusChanged(new StatusEventArgs(CheckStatus.COMPLETED, "Reader Found"));
										}
									}
									catch
									{
									}
									try
									{
										if (m_resultChanged != null)
										{
											m_resultChanged(resultInfo);
										}
									}
									catch
									{
									}
									// Ending the check under the lock keeps a concurrent
									// StartChecking from having its new request nulled halfway
									// through being set.
									lock (m_requestLock)
									{
										m_checking = false;
										m_reqInfo.SerialPort.Close();
										m_reqInfo = null;
									}
									sendRequest = true;
									Tracer.WriteLine("CheckAnswerThread: Procedure completed");
									continue;
								}
								waitCount++;
							}
						}
					}
					else
					{
						try
						{
							if (m_statusChanged != null)
							{
								m_statusChanged(new StatusEventArgs(CheckStatus.RUNNING, "Reading from port..."));
							}
						}
						catch
						{
						}
						// Each idle pass waits here and again at the end of the loop, about 200 ms
						// per pass.
						Thread.Sleep(100);
						waitCount++;
						Tracer.WriteLine("CheckAnswerThread: No bytes to read -> Wait");
					}
					// Example: eleven passes without a valid answer, about 2.2 s, make waitCount
					// 11 and force a resend; partial bytes only add one per read.
					if (waitCount > 10)
					{
						try
						{
							if (m_statusChanged != null)
							{
								m_statusChanged(new StatusEventArgs(CheckStatus.NO_ANSWER, "Sending request again!"));
							}
						}
						catch
						{
						}
						Tracer.WriteLine("CheckAnswerThread: No answer received after " + waitCount + " times without bytes to read -> Resend Request");
						sendRequest = true;
					}
					Thread.Sleep(100);
				}
			}
			catch (Exception ex)
			{
				Tracer.WriteLine("CheckAnswerThread: EXCEPTION");
				Tracer.WriteLine("CheckAnswerThread: " + ex.ToString());
				Tracer.WriteLine("CheckAnswerThread: " + ex.StackTrace);
				try
				{
					if (m_statusChanged != null)
					{
						m_statusChanged(new StatusEventArgs(CheckStatus.FAILED, "Check Stopped unexpectedly"));
					}
				}
				catch
				{
				}
			}
			// Runs after Dispose or after an exception ended the loop; the worker never restarts,
			// so this instance can't check again.
			try
			{
				if (m_reqInfo != null && m_reqInfo.SerialPort != null && m_reqInfo.SerialPort.IsOpen)
				{
					m_reqInfo.SerialPort.Close();
				}
			}
			catch
			{
				Tracer.WriteLine("CheckAnswerThread: Could not close port");
			}
		}


		/// <summary>
		/// Read failures are ignored because this only empties the input buffer.
		/// </summary>
		private void ClearInBuffer()
		{
			if (m_reqInfo != null && m_reqInfo.SerialPort != null && m_reqInfo.SerialPort.BytesToRead > 0)
			{
				try
				{
					byte[] discarded = new byte[m_reqInfo.SerialPort.BytesToRead];
					m_reqInfo.SerialPort.Read(discarded, 0, m_reqInfo.SerialPort.BytesToRead);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Writes the identification request for the given protocol, wrapped for the transport, and
		/// returns the exact bytes written so the caller can compare them with the PCan echo.
		/// </summary>
		private byte[] SendRequest(int _protocol, RequestInfo _reqInfo)
		{
			if (_reqInfo == null || _reqInfo.SerialPort == null)
			{
				return null;
			}
			ClearInBuffer();
			List<byte> request = new List<byte>();
			switch (_protocol)
			{
				case 2:
					request.AddRange(new byte[3] { 1, 153, 0 });
					request.AddRange(Checksum.GetMOD256(request));
					// For Bluetooth or PCan a trailing marker byte is appended; CheckAnswer's
					// cases 34 and 51 expect replies that start with the same byte.
					if (_reqInfo.IsBT || _reqInfo.IsPCan)
					{
						request.Add(34);
					}
					break;
				case 3:
					request.AddRange(new byte[3] { 1, 246, 0 });
					request.AddRange(Checksum.GetCRC16(request));
					if (_reqInfo.IsBT || _reqInfo.IsPCan)
					{
						request.Add(51);
					}
					break;
				// A fixed request with no computed checksum.
				case 4097:
					request.AddRange(new byte[18]
					{
						128, 1, 0, 0, 0, 0, 83, 88, 0, 18,
						0, 0, 0, 8, 0, 1, 0, 158
					});
					break;
				case 4098:
					request.AddRange(new byte[3] { 4, 10, 2 });
					byte[] crc = Checksum.GetCRC16(request);
					// This protocol carries its CRC in the opposite byte order; CheckCRC case 4098
					// compares it swapped in the same way.
					Array.Reverse(crc);
					request.AddRange(crc);
					break;
				default:
					request.AddRange(new byte[8]
					{
						2, 68, 0, 6, 16, 16, 255, 1
					});
					request.AddRange(Checksum.GetCRC16(request));
					break;
			}
			if (_reqInfo.IsPCan)
			{
				// The payload is wrapped using PCanRemote and a copy with bits 8 to 15 cleared,
				// e.g. 0x12345678 and 0x12340078. UDP/TCP wraps the PCan frame again in a UDP
				// command.
				byte[] pCanCommand = ProtocolCommands.getPCanCommand(_reqInfo.PCanRemote, _reqInfo.PCanRemote & 0xFFFF00FF, request.ToArray());
				request.Clear();
				request.AddRange(pCanCommand);
			}
			if (_reqInfo.IsUdpTcp)
			{
				byte[] pCanCommand = ProtocolCommands.getPCanCommand(_reqInfo.PCanRemote, _reqInfo.PCanRemote & 0xFFFF00FF, request.ToArray());
				byte[] udpCommand = ProtocolCommands.getUdpCommand(_reqInfo.RemoteIP, _reqInfo.LocalIP, _reqInfo.LocalPort.ToString(), _reqInfo.RemotePort.ToString(), null, pCanCommand);
				request.Clear();
				request.AddRange(udpCommand);
			}
			// The target address must be on the I2C port before the write.
			if (_reqInfo.IsI2C)
			{
				(_reqInfo.SerialPort as I2CSerialPort).I2C_Address = _reqInfo.I2C_Address;
			}
			_reqInfo.SerialPort.Write(request.ToArray(), 0, request.Count);
			// A short pause after the write before the caller starts reading.
			Thread.Sleep(50);
			return request.ToArray();
		}

		/// <summary>
		/// Returns the first valid frame found in the buffered bytes, or null. PCan and UDP/TCP
		/// parsing is handed to their own checkers. Otherwise the first byte selects a frame
		/// layout: a match whose checksum fails drops one byte and rescans, and too few bytes for
		/// the layout empties the list and ends with null.
		/// </summary>
		private byte[] CheckAnswer(byte[] _data, bool _isPCan, bool _isUdpTcp)
		{
			try
			{
				List<byte> remaining = new List<byte>();
				remaining.AddRange(_data);
				if (_isPCan)
				{
					return ProtocolCheckPCan.GetAnswer(_data, true, false, m_reqInfo.PCanRemote & 0xFFFF00FF, m_reqInfo.PCanRemote);
				}
				if (_isUdpTcp)
				{
					return ProtocolCheckUdp.GetAnswer(_data, true, false, m_reqInfo.LocalIP, m_reqInfo.LocalPort, m_reqInfo.RemoteIP, m_reqInfo.RemotePort, m_reqInfo.PCanRemote & 0xFFFF00FF, m_reqInfo.PCanRemote);
				}
				List<byte> frame = new List<byte>();

				while (remaining.Count > 0)
				{
					frame.Clear();
					switch (remaining[0])
					{
						// The length is taken big-endian from bytes 2 and 3, plus 4 for the
						// header. Example: bytes 02 44 00 06 give a 10-byte frame. Its CRC,
						// computed over all 10 bytes including the trailing CRC, must come out
						// zero.
						case 2:
							if (remaining.Count < 5)
							{
								remaining.Clear();
								continue;
							}
							if (remaining[1] == 68)
							{
								int length = remaining[2] * 256 + remaining[3];
								if (length + 4 <= remaining.Count)
								{
									frame.AddRange(remaining.GetRange(0, length + 4).ToArray());
									if (CheckCRC(4, frame.ToArray(), null))
									{
										return frame.ToArray();
									}
								}
							}
							remaining.RemoveAt(0);
							continue;
						// Byte 2 is the length. Example: 3 first tries an 8-byte frame with a zero
						// CRC over the whole frame, then a 7-byte frame whose last byte must equal
						// the MOD256 sum of the other six.
						case 1:
							if (remaining.Count < 3)
							{
								remaining.Clear();
								continue;
							}
							if (remaining[1] == 0)
							{
								if (remaining[2] + 5 <= remaining.Count)
								{
									frame.AddRange(remaining.GetRange(0, remaining[2] + 5).ToArray());
									if (CheckCRC(3, frame.ToArray(), null))
									{
										return frame.ToArray();
									}
								}
								if (remaining[2] + 4 <= remaining.Count)
								{
									frame.Clear();
									frame.AddRange(remaining.GetRange(0, remaining[2] + 4).ToArray());
									if (CheckCRC(2, frame.GetRange(0, frame.Count - 1).ToArray(), frame.GetRange(frame.Count - 1, 1).ToArray()))
									{
										return frame.ToArray();
									}
								}
							}
							remaining.RemoveAt(0);
							continue;
						// The leading marker byte is excluded from the checksum. The frame is byte
						// 3 plus 5 bytes long, and its last byte is compared with the MOD256 sum
						// of the bytes between.
						case 34:
							if (remaining.Count < 4)
							{
								remaining.Clear();
								continue;
							}
							if (remaining[1] == 1 && remaining[2] == 0 && remaining[3] + 4 + 1 <= remaining.Count)
							{
								frame.AddRange(remaining.GetRange(0, remaining[3] + 5).ToArray());
								if (CheckCRC(2, frame.GetRange(1, frame.Count - 2).ToArray(), frame.GetRange(frame.Count - 1, 1).ToArray()))
								{
									return frame.ToArray();
								}
							}
							remaining.RemoveAt(0);
							continue;
						// Like the case above, but the frame is one byte longer and ends in a
						// two-byte CRC over the bytes after the marker.
						case 51:
							if (remaining.Count < 4)
							{
								remaining.Clear();
								continue;
							}
							if (remaining[1] == 1 && remaining[2] == 0 && remaining[3] + 5 + 1 <= remaining.Count)
							{
								frame.AddRange(remaining.GetRange(0, remaining[3] + 6).ToArray());
								if (CheckCRC(3, frame.GetRange(1, frame.Count - 3).ToArray(), frame.GetRange(frame.Count - 2, 2).ToArray()))
								{
									return frame.ToArray();
								}
							}
							remaining.RemoveAt(0);
							continue;
						default:
							if (remaining.Count < 2)
							{
								remaining.Clear();
								continue;
							}
							// Here the first byte is the length. Example: a first byte of 6 gives
							// a 7-byte frame, checked with the byte-swapped CRC over its first
							// five bytes.
							if (remaining[1] == 10 && remaining[0] + 1 <= remaining.Count)
							{
								frame.AddRange(remaining.GetRange(0, remaining[0] + 1).ToArray());
								if (CheckCRC(4098, frame.GetRange(0, frame.Count - 2).ToArray(), frame.GetRange(frame.Count - 2, 2).ToArray()))
								{
									return frame.ToArray();
								}
							}
							// This pattern returns the whole input rather than an extracted frame.
							if (remaining[0] == 0 && remaining[1] == 1)
							{
								return _data;
							}
							remaining.RemoveAt(0);
							continue;
					}
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Compares the computed checksum with _crc for the protocol family; unknown protocols
		/// always fail.
		/// </summary>
		private bool CheckCRC(int _prot, byte[] _data, byte[] _crc)
		{
			switch (_prot)
			{
				case 2:
					{
						byte[] sum = Checksum.GetMOD256(_data);
						if (sum[0] != _crc[0])
						{
							return false;
						}
						return true;
					}
				case 3:
				case 4:
					{
						byte[] crc = Checksum.GetCRC16(_data);
						if (_crc != null)
						{
							if (crc[0] != _crc[0])
							{
								return false;
							}
							if (crc[1] != _crc[1])
							{
								return false;
							}
						}
						else
						{
							if (crc[0] != 0)
							{
								return false;
							}
							if (crc[1] != 0)
							{
								return false;
							}
						}
						return true;
					}
				case 4098:
					{
						byte[] crc = Checksum.GetCRC16(_data);
						if (_crc != null)
						{
							// The received CRC bytes are compared crosswise because this protocol
							// sends them in reverse order.
							if (crc[0] != _crc[1])
							{
								return false;
							}
							if (crc[1] != _crc[0])
							{
								return false;
							}
							return true;
						}
						return false;
					}
				default:
					return false;
			}
		}
	}
}
