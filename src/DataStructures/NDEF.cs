namespace caltatra.DevTools.DataStructures
{
    /// <summary>
    /// Constants of the NFC Forum NDEF well-known types.
    /// </summary>
    public static class NDEF
    {
        /// <summary>
        /// The URI prefixes of the URI record type, indexed by their identifier code.
        /// </summary>
        private static readonly string[] WktUriPrependings =
        {
            "", "http://www.", "https://www.", "http://", "https://", "tel:", "mailto:",
            "ftp://anonymous:anonymous@", "ftp://ftp.", "ftps://", "sftp://", "smb://", "nfs://",
            "ftp://", "dav://", "news:", "telnet://", "imap:", "rtsp://", "urn:", "pop:", "sip:",
            "sips:", "tftp:", "btspp://", "btl2cap://", "btgoep://", "tcpobex://", "irdaobex://",
            "file://", "urn:epc:id:", "urn:epc:tag:", "urn:epc:pat:", "urn:epc:raw:", "urn:epc:",
            "urn:nfc:"
        };

        /// <summary>
        /// The URI prefix of an identifier code; "" for 0x00 and for unknown codes.
        /// </summary>
        public static string GetWktUriPrepending(byte _idCode)
        {
            if (_idCode < WktUriPrependings.Length)
            {
                return WktUriPrependings[_idCode];
            }
            return "";
        }

        /// <summary>
        /// The identifier code of the longest URI prefix that starts the string; 0x00 for none.
        /// </summary>
        public static byte GetWktUriIdCode(string _uriString)
        {
            byte idCode = 0x00;
            for (int i = 1; i < WktUriPrependings.Length; i++)
            {
                if (_uriString.StartsWith(WktUriPrependings[i]) && WktUriPrependings[i].Length > WktUriPrependings[idCode].Length)
                {
                    idCode = (byte)i;
                }
            }
            return idCode;
        }
    }
}
