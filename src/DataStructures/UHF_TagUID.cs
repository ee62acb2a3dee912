/*
 * Splits a UHF UII string at fixed positions into data identifier, issuing agency code, company
 * and serial number, and joins those parts again for display. The byte constructor first decodes
 * the bytes with ASCII_6bit and keeps the array for GetUIIBytes.
 */
using System;

namespace caltatra.DevTools.DataStructures
{
    public class UHF_TagUID
    {
        public string DataIdentifier;
        public string IssuingAgencyCode;
        public string Company;
        public string SerNo;
        private byte[] m_UidBytes;

        public UHF_TagUID(string _UID)
        {
            // Needs at least 9 characters, or Substring throws; the serial is whatever follows,
            // possibly empty.
            DataIdentifier = _UID.Substring(0, 3);
            IssuingAgencyCode = _UID.Substring(3, 2);
            Company = _UID.Substring(5, 4);
            SerNo = _UID.Substring(9);
        }

        public UHF_TagUID(byte[] _uidBytes)
            : this(DevTools.Converter.ASCII_6bit.ToASCIIString(_uidBytes,0))
        {
            // The caller's array is stored as given, not copied; when built from a string this
            // field stays null.
            m_UidBytes = _uidBytes;
        }

        public string UIDString
        {
            get
            {
                // Example: "ABC12WXYZ123" becomes "ABC-12-WXYZ-123".
                return string.Format("{0}-{1}-{2}-{3}", DataIdentifier, IssuingAgencyCode, Company, SerNo);
            }
        }

        public byte[] GetUIIBytes()
        {
            return m_UidBytes;
        }

        public override string ToString()
        {
            string retVal = "";
            retVal += string.Format("UII: {0}\n", UIDString);
            retVal += string.Format("DataIdentifier: {0}\n", DataIdentifier);
            retVal += string.Format("IssuingAgencyCode: {0}\n", IssuingAgencyCode);
            retVal += string.Format("Company: {0}\n", Company);
            retVal += string.Format("SerNo: {0}\n", SerNo);
            return retVal;
        }
    }
}
