using System;
using System.Collections.Generic;

namespace caltatra.DevTools.Communication.InterfaceControl
{
	/// <summary>
	/// The result of one command: the status of the answer (0 = OK, 0x3F = no answer in the wait
	/// time, 0xFE = the port failed), its data and the reader frame itself.
	/// </summary>
	public class CommandResultEventArgs : EventArgs
	{
		/// <summary>
		/// The name of the command.
		/// </summary>
		public string OperationName;

		/// <summary>
		/// 0 = OK; else the answer's STATUS, 0x3F (no answer) or 0xFE (port failed).
		/// </summary>
		public byte Result;

		/// <summary>
		/// v4: the bytes between STATUS and CRC; protocol 3000: the bytes between LEN and CRC.
		/// </summary>
		public List<byte> Data = new List<byte>();

		/// <summary>
		/// True when the command has no Compare or its answer data equal the Compare bytes.
		/// </summary>
		public bool CompareOK;

		/// <summary>
		/// The reader frame of the answer; null without an answer.
		/// </summary>
		public byte[] RawAnswer;
	}
}
