namespace caltatra.DevTools.Communication.Protocols.iIDv4
{
	/// <summary>
	/// Command bytes of the v4 protocol.
	/// </summary>
	public enum Reader_CMDs : byte
	{
		/// <summary>
		/// Special trigger: the data bytes name what the device does (see PcanBusDataTriggerBytes).
		/// </summary>
		SpcTrigger = 0x60
	}
}
