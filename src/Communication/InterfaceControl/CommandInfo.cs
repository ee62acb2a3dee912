namespace caltatra.DevTools.Communication.InterfaceControl
{
	/// <summary>
	/// What a Command may carry besides its name and data: a wait time, its error handling and the
	/// answer it must give.
	/// </summary>
	public static class CommandInfo
	{
		/// <summary>
		/// A wait time in milliseconds.
		/// </summary>
		public abstract class WaitTime
		{
			/// <summary>
			/// The time in milliseconds.
			/// </summary>
			public int Milliseconds;
		}

		/// <summary>
		/// A command with data waits at most this long for its answer.
		/// </summary>
		public class MaxWaitTime : WaitTime
		{
			/// <summary>
			/// At most _milliseconds for the answer.
			/// </summary>
			public MaxWaitTime(int _milliseconds)
			{
				Milliseconds = _milliseconds;
			}
		}

		/// <summary>
		/// A command waits this long in every case; one without data raises its result after it.
		/// </summary>
		public class FixedWaitTime : WaitTime
		{
			/// <summary>
			/// Always _milliseconds.
			/// </summary>
			public FixedWaitTime(int _milliseconds)
			{
				Milliseconds = _milliseconds;
			}
		}

		/// <summary>
		/// What happens when a command fails (no answer, a status other than 0, or a wrong answer).
		/// A command without ErrorHandling is repeated and its error raised.
		/// </summary>
		public class ErrorHandling
		{
			/// <summary>
			/// Send the failed command again.
			/// </summary>
			public bool RepeatCommand;

			/// <summary>
			/// Without RepeatCommand: go on with the next command; else the list stops.
			/// </summary>
			public bool GoOnWithNext;

			/// <summary>
			/// Raise the failed result.
			/// </summary>
			public bool RaiseEvent;

			/// <summary>
			/// _repeatCommand: send the command again; else _goOnWithNext: go on with the next
			/// command; else the list stops. _raiseEvent: raise the failed result.
			/// </summary>
			public ErrorHandling(bool _repeatCommand, bool _goOnWithNext, bool _raiseEvent)
			{
				RepeatCommand = _repeatCommand;
				GoOnWithNext = _goOnWithNext;
				RaiseEvent = _raiseEvent;
			}
		}

		/// <summary>
		/// The answer data the command must give; CompareOK tells whether it did.
		/// </summary>
		public class Compare
		{
			/// <summary>
			/// The expected answer data.
			/// </summary>
			public byte[] Bytes;

			/// <summary>
			/// The answer data must equal _bytes.
			/// </summary>
			public Compare(byte[] _bytes)
			{
				Bytes = _bytes;
			}
		}
	}
}
