namespace caltatra.DevTools.Communication.InterfaceControl
{
	/// <summary>
	/// One command of a list: a reader frame sent to the device at RemotePCanAddr, or, without
	/// data, a marker whose result (0) is raised under its name. "REPEAT_ALL" starts the list
	/// again.
	/// </summary>
	public class Command
	{
		/// <summary>
		/// The name its result is raised under.
		/// </summary>
		public string OperationName;

		/// <summary>
		/// The reader frame; for SendAndReceive a whole bus frame; null for a marker.
		/// </summary>
		public byte[] Data;

		/// <summary>
		/// MaxWaitTime, FixedWaitTime or null (at most 300 ms for an answer, no wait for a marker).
		/// </summary>
		public CommandInfo.WaitTime WaitTime;

		/// <summary>
		/// What to do when the command fails; null: repeat it and raise the error.
		/// </summary>
		public CommandInfo.ErrorHandling ErrorHandling;

		/// <summary>
		/// The answer data expected, or null.
		/// </summary>
		public CommandInfo.Compare Compare;

		/// <summary>
		/// A marker: no data, its result 0 is raised at once.
		/// </summary>
		public Command(string _operationName)
			: this(_operationName, null)
		{
		}

		/// <summary>
		/// A command with the default wait and error handling.
		/// </summary>
		public Command(string _operationName, byte[] _data)
			: this(_operationName, _data, null, null)
		{
		}

		/// <summary>
		/// A command with its wait time and error handling (either may be null).
		/// </summary>
		public Command(string _operationName, byte[] _data, CommandInfo.WaitTime _waitTime, CommandInfo.ErrorHandling _errorHandling)
			: this(_operationName, _data, _waitTime, _errorHandling, null)
		{
		}

		/// <summary>
		/// A command whose answer data must equal _compare.
		/// </summary>
		public Command(string _operationName, byte[] _data, CommandInfo.WaitTime _waitTime, CommandInfo.ErrorHandling _errorHandling, CommandInfo.Compare _compare)
		{
			OperationName = _operationName;
			Data = _data;
			WaitTime = _waitTime;
			ErrorHandling = _errorHandling;
			Compare = _compare;
		}
	}
}
