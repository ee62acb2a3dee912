/*
 * Parses a UII string like UHF_TagUID does, but accepts only the company code "MICS" and splits
 * the rest further into product group, product code, an optional product version and a serial
 * number. Whether a version is present depends on the product group, and UIDString chooses its
 * format from it. The byte constructor decodes the bytes with ASCII_6bit and keeps the array for
 * GetUIIBytes.
 */
using System;
using System.Linq;

namespace caltatra.DevTools.DataStructures
{
    //FACS 6bit encoded UIDs by caltatra GmbH
    public class UHF_TagUID_MSS
    {
        public string DataIdentifier;
        public string IssuingAgencyCode;
        public string Company;
        /// <summary>
        /// ProductGroup, ProductCode and ProductVersion each hold one character of the text after
        /// the company code.
        /// </summary>
        public char ProductGroup;
        public char ProductCode;
        public char ProductVersion;
        public string SerNum;
        private byte[] m_UidBytes;

        public UHF_TagUID_MSS(string _UID)
        {
            DataIdentifier = _UID.Substring(0, 3);
            IssuingAgencyCode = _UID.Substring(3, 2);
            Company = _UID.Substring(5, 4);
            // Throws for any other company code, so parsing stops before the product fields are
            // set.
            if (Company != "MICS")
            {
                throw new Exception("UII is not from caltatra GmbH. Use UHF_UII Class instead!");
            }
            // Must hold at least 2 characters, or 3 for groups L, M and N, or the indexing below
            // throws.
            string companyUII = _UID.Substring(9);
            ProductGroup = companyUII[0];
            ProductCode = companyUII[1];
            // A space marks a missing version; UIDString checks for it.
            ProductVersion = ' ';
            switch (ProductGroup)
            {
                case 'L':
                case 'M':
                case 'N':
                    // Example: "M71234" gives group M, code 7, version 1 and serial "234".
                    ProductVersion = companyUII[2];
                    SerNum = companyUII.Substring(3);
                    break;
                // A and B take the same path as every other group not listed above: no version,
                // serial from the third character.
                case 'A':
                case 'B':
                default:
                    SerNum = companyUII.Substring(2);
                    break;
            }
        }

        public UHF_TagUID_MSS(byte[] _uidBytes)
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
                // A version character that is itself a space also leads to the shorter format.
                if (ProductVersion != ' ')
                {
                    // Example: "…-MICS-M 7 1 234", with spaces instead of hyphens between the
                    // product fields.
                    return string.Format("{0}-{1}-{2}-{3} {4} {5} {6}", DataIdentifier, IssuingAgencyCode, Company, ProductGroup, ProductCode, ProductVersion, SerNum);
                }
                else
                {
                    return string.Format("{0}-{1}-{2}-{3} {4} {5}", DataIdentifier, IssuingAgencyCode, Company, ProductGroup, ProductCode, SerNum);
                }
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
            retVal += string.Format("ProductGroup: {0}\n", ProductGroup);
            retVal += string.Format("ProductCode: {0}\n", ProductCode);
            retVal += string.Format("ProductVersion: {0}\n", ProductVersion);
            retVal += string.Format("SerNum: {0}\n", SerNum);
            return retVal;
        }
    }
}
