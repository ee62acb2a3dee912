/*
 * Holds the string keys of logged host events; PCanProcessLogger switches on them to choose
 * screen, UDP and LED handling.
 */
namespace caltatra.DevTools.Communication.PCanBusControl
{
	/// <summary>
	/// Names of the events that can be logged.
	/// </summary>
	public class EventNames
	{
		public const string STARTUP					= "HOST_STARTUP";
		public const string STARTUP_FAIL			= "HOST_STARTUP_FAILED";
		public const string DETECT_START			= "DETECT_START";
		/// <summary>
		/// DETECT_PBC and DETECT_READER share LED handling in both success and failure logging.
		/// </summary>
		public const string DETECT_PBC				= "PBC_DETECT";
		public const string DETECT_READER			= "READER_DETECT";
		public const string DETECT_NEXTDEVICE		= "NEXT_DEVICE_DETECT";
		public const string SCAN					= "SCAN";
		public const string SCAN_NEXTDEVICE			= "NEXT_DEVICE_SCAN";
		public const string HEARTBEAT				= "HOST_HEARTBEAT";
	}
}
