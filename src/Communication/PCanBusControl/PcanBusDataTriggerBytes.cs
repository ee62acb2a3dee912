using caltatra.DevTools.Communication.Protocols.iIDv4;

namespace caltatra.DevTools.Communication.PCanBusControl
{
    /// <summary>
    /// Additional data byte to trigger different PCan Bus communications 
    /// </summary>
    public class PcanBusDataTriggerBytes
    {
        /// <summary>
        /// First byte used, when the PCan Bus should detect connected HC & Reader devices.
        /// </summary>
        public static readonly byte[] DETECT = { StdParams.GET_byte, 0x44, 0x45, 0x54, 0x45, 0x43, 0x54};

        /// <summary>
        /// First byte used, when the PCan Bus should scan and dettect new devices.
        /// </summary>
        public static readonly byte[] SCAN = { StdParams.GET_byte, 0x53, 0x43, 0x41, 0x4E };

        /// <summary>
        /// First byte used, when the PCan Bus should restart its transmission system.
        /// </summary>
        public static readonly byte[] RESTART = { StdParams.GET_byte, 0x52, 0x45, 0x53, 0x54, 0x41, 0x52, 0x54};
    }
}
