/*
 * Plain data holder for the connection parameters of a reader request: a serial port, a protocol
 * number, and flags with addresses for the IsBT, IsPCan, IsUdpTcp and IsI2C variants.
 */
using caltatra.DevTools.Communication.SerialPort;

namespace caltatra.DevTools.Communication.ReaderCheck.Parameters
{
    public class RequestInfo
    {
        public BASESerialPort SerialPort;
        public int Protocol;
        public bool IsBT;
        public short Frequency;
        public bool IsPCan;
        public uint PCanRemote;
        public bool IsUdpTcp;
        public string LocalIP;
        public int LocalPort;
        public string RemoteIP;
        public int RemotePort;
        public bool IsI2C;
        public byte I2C_Address;
    }
}
