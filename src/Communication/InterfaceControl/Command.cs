namespace caltatra.DevTools.Communication.InterfaceControl
{
	/// <summary>
	/// One command of a list: a reader frame sent to the device at RemotePCanAddr, or, without
	/// data, a marker whose result (0) is raised under its name. "REPEAT_ALL" starts the list
	/// again.
	/// </summary>
	public class Command
	{
		public string OperationName;
		public byte[] Data;
		public CommandInfo.WaitTime WaitTime;
		public CommandInfo.ErrorHandling ErrorHandling;
		public CommandInfo.Compare Compare;

		public Command(string _operationName)
			: this(_operationName, null)
		{
		}

		public Command(string _operationName, byte[] _data)
			: this(_operationName, _data, null, null)
		{
		}

		public Command(string _operationName, byte[] _data, CommandInfo.WaitTime _waitTime, CommandInfo.ErrorHandling _errorHandling)
			: this(_operationName, _data, _waitTime, _errorHandling, null)
		{
		}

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
