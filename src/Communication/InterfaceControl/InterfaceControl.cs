using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using caltatra.DevTools.Communication.Protocols;
using caltatra.DevTools.Communication.Protocols.iIDv4;
using caltatra.DevTools.Converter;

namespace caltatra.DevTools.Communication.InterfaceControl
{
	/// <summary>
	/// Runs lists of commands on the serial port of the bus adapter, one after the other on its
	/// communication thread, and raises each command's result.
	/// </summary>
	public class InterfaceControl
	{
		/// <summary>
		/// The handler of CommandResultChanged.
		/// </summary>
		public delegate void CommandResultEventHandler(object sender, CommandResultEventArgs e);

		/// <summary>
		/// Raised on the communication thread for each command of the list; a handler may call
		/// StartSendingCommands or SetModifyCommandPointer.
		/// </summary>
		public event CommandResultEventHandler CommandResultChanged;

		private const byte RESULT_NO_ANSWER = 0x3F;
		private const byte RESULT_PORT_FAILED = 0xFE;
		private const int DEFAULT_WAIT_MS = 300;

		/// <summary>
		/// The port and the addresses; RemotePCanAddr may be changed between commands.
		/// </summary>
		public ReaderConnectionSettings ConnectionSettings;

		private System.IO.Ports.SerialPort m_Port;
		private readonly object m_PortLock = new object();
		private readonly object m_ListLock = new object();
		private List<Command> m_CommandList;
		private int m_CommandPointer;
		private int m_ModifyPointer;
		private bool m_TraceFrames;
		private volatile bool m_Dispose;

		/// <summary>
		/// Nothing is opened yet: OpenPort, then StartCommunicationThread.
		/// </summary>
		public InterfaceControl(ReaderConnectionSettings _connectionSettings)
		{
			ConnectionSettings = _connectionSettings;
		}

		/// <summary>
		/// Opens the serial port PortPrefix + PortNumber at Baudrate; false if it cannot be opened.
		/// </summary>
		public bool OpenPort()
		{
			try
			{
				m_Port = new System.IO.Ports.SerialPort(ConnectionSettings.PortPrefix + ConnectionSettings.PortNumber, (int)ConnectionSettings.Baudrate);
				m_Port.Open();
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Starts the thread that runs the command lists; with _traceFrames each frame sent and
		/// each answer go to Tracer.
		/// </summary>
		public void StartCommunicationThread(bool _traceFrames)
		{
			m_TraceFrames = _traceFrames;
			Thread thread = new Thread(Thread_Communication);
			thread.IsBackground = true;
			thread.Name = "InterfaceControlThread";
			thread.Start();
		}

		/// <summary>
		/// A v4 command: 02 44, length, _b, _cmd, FF 01, _data, CRC16.
		/// </summary>
		public byte[] getv4Command(byte _b, Reader_CMDs _cmd, byte[] _data)
		{
			List<byte> frame = new List<byte>(new byte[] { 0x02, 0x44, (byte)((_data.Length + 6) >> 8), (byte)(_data.Length + 6), _b, (byte)_cmd, 0xFF, 0x01 });
			frame.AddRange(_data);
			frame.AddRange(Checksum.GetCRC16(frame));
			return frame.ToArray();
		}

		/// <summary>
		/// Replaces the running list at once; the thread goes on with its first command.
		/// </summary>
		public void StartSendingCommands(List<Command> _commandList)
		{
			lock (m_ListLock)
			{
				m_CommandList = _commandList;
				m_CommandPointer = 0;
				m_ModifyPointer = 0;
			}
		}

		/// <summary>
		/// Called from a result handler: the next command is the current one + _offset, instead of
		/// the one the error handling would choose (SetModifyCommandPointer(1) moves on).
		/// </summary>
		public void SetModifyCommandPointer(int _offset)
		{
			lock (m_ListLock)
			{
				m_ModifyPointer = _offset;
			}
		}

		/// <summary>
		/// Sends the command's data, a bus frame, as it is between the commands of the list and
		/// waits for the answer of _address to the frame's sender. Never null.
		/// </summary>
		public CommandResultEventArgs SendAndReceive(Command _command, uint _address)
		{
			uint sender = _command.Data.Length < 8 ? ConnectionSettings.LocalPCanAddr : (uint)(_command.Data[4] << 24 | _command.Data[5] << 16 | _command.Data[6] << 8 | _command.Data[7]);
			return Transmit(_command, _command.Data, sender, _address);
		}

		/// <summary>
		/// Stops the thread and closes the port.
		/// </summary>
		public void Dispose()
		{
			m_Dispose = true;
			lock (m_PortLock)
			{
				if (m_Port != null)
				{
					m_Port.Close();
				}
			}
		}

		private void Thread_Communication()
		{
			while (!m_Dispose)
			{
				List<Command> list;
				Command command = null;
				lock (m_ListLock)
				{
					list = m_CommandList;
					if (list != null && m_CommandPointer < list.Count)
					{
						command = list[m_CommandPointer];
						if (command.OperationName == "REPEAT_ALL")
						{
							m_CommandPointer = 0;
							continue;
						}
					}
				}

				if (command == null)
				{
					Thread.Sleep(10);
					continue;
				}

				CommandResultEventArgs result;
				if (command.Data == null)
				{
					Thread.Sleep(command.WaitTime is CommandInfo.FixedWaitTime ? command.WaitTime.Milliseconds : 0);
					result = new CommandResultEventArgs { OperationName = command.OperationName, CompareOK = true };
				}
				else
				{
					uint remote = ConnectionSettings.RemotePCanAddr;
					result = Transmit(command, ProtocolCommands.getPCanCommand(remote, ConnectionSettings.LocalPCanAddr, command.Data), ConnectionSettings.LocalPCanAddr, remote);
				}

				if (m_Dispose)
				{
					break;
				}

				bool failed = result.Result != 0 || !result.CompareOK;
				CommandInfo.ErrorHandling errorHandling = command.ErrorHandling;
				if ((!failed || errorHandling == null || errorHandling.RaiseEvent) && CommandResultChanged != null)
				{
					CommandResultChanged(this, result);
				}

				lock (m_ListLock)
				{
					if (m_CommandList != list)
					{
						continue;
					}

					if (m_ModifyPointer != 0)
					{
						m_CommandPointer += m_ModifyPointer;
						m_ModifyPointer = 0;
					}
					else if (!failed || (errorHandling != null && !errorHandling.RepeatCommand && errorHandling.GoOnWithNext))
					{
						m_CommandPointer++;
					}
					else if (errorHandling != null && !errorHandling.RepeatCommand)
					{
						m_CommandPointer = list.Count;
					}
				}
			}
		}

		private CommandResultEventArgs Transmit(Command _command, byte[] _frame, uint _localPCan, uint _remotePCan)
		{
			CommandResultEventArgs result = new CommandResultEventArgs { OperationName = _command.OperationName, Result = RESULT_NO_ANSWER };
			bool fixedWait = _command.WaitTime is CommandInfo.FixedWaitTime;
			List<byte> received = new List<byte>();
			byte[] answer = null;

			lock (m_PortLock)
			{
				DateTime end = DateTime.Now.AddMilliseconds(_command.WaitTime != null ? _command.WaitTime.Milliseconds : DEFAULT_WAIT_MS);
				try
				{
					m_Port.DiscardInBuffer();
					m_Port.Write(_frame, 0, _frame.Length);
					while (DateTime.Now < end && (answer == null || fixedWait))
					{
						Thread.Sleep(5);
						int count = m_Port.BytesToRead;
						if (count > 0)
						{
							byte[] buffer = new byte[count];
							received.AddRange(buffer.Take(m_Port.Read(buffer, 0, count)));
							answer = ProtocolCheckPCan.GetAnswer(received.ToArray(), true, false, _localPCan, _remotePCan);
						}
					}
				}
				catch
				{
					// The port failed: no faster than the wait time, so a broken port is not hammered.
					result.Result = RESULT_PORT_FAILED;
					Thread.Sleep(Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds));
				}
			}

			if (m_TraceFrames)
			{
				Tracer.WriteLine("InterfaceControl: " + HEXString.FromByteArray(_frame, " ") + " -> " + HEXString.FromByteArray(received.ToArray(), " "));
			}

			if (answer != null)
			{
				List<byte> frame = new List<byte>(answer);
				if (frame[0] == 0x33 || frame[0] == 0x22)
				{
					frame.RemoveAt(0);
				}

				// v4: 02 44 LEN(2) STATUS data CRC; protocol 3000: 01 00 LEN data CRC.
				result.Result = frame[0] == 0x02 ? frame[4] : (byte)0;
				result.Data = frame[0] == 0x02 ? frame.GetRange(5, frame.Count - 7) : frame.GetRange(3, frame.Count - 5);
				result.RawAnswer = answer;
			}

			result.CompareOK = _command.Compare == null || result.Data.SequenceEqual(_command.Compare.Bytes);
			return result;
		}
	}
}
