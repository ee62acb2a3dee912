/*
 * Splits a UHF tag UID into its parts and checks them. UHF_TagUID_QC first separates the data
 * identifier, agency code, company ID and the CompanyProductInfo string. The first constructor
 * then splits that string into product group, product code, an optional product version and a
 * serial number. The string and byte constructors build a UHF_TagUID_QC and chain into the same
 * checks, so every instance has passed them. Any failed check throws ArgumentException. UIDString
 * rebuilds a readable UID and ToString gives a multi-line dump.
 */
using System;

using caltatra.DevTools.Converter;

namespace caltatra.DevTools.DataStructures.UHF
{
    public class UHF_TagUID_MSS
    {
        public string DataIdentifier;
        public string IssuingAgencyCode;
        public string CompanyID;
        public char ProductGroup;
        public char ProductCode;
        public char ProductVersion;
        public string SerNum;

        /// <summary>
        /// Set only by the byte-array constructor, so GetUIIBytes returns null for instances built
        /// from a string or a UHF_TagUID_QC.
        /// </summary>
        private byte[] m_UidBytes;

        public UHF_TagUID_MSS(UHF_TagUID_QC _uidQC)
        {
            // Only the "25S" identifier and the "MICS" company are accepted; any other value
            // throws before the fields after it are set.
            if (_uidQC.DataIdentifier != "25S")
            {
                throw new ArgumentException("DataIdentifier MUST be \"25S\"");
            }
            this.DataIdentifier = _uidQC.DataIdentifier;
            this.IssuingAgencyCode = _uidQC.IssuingAgencyCode;
            if (_uidQC.CompanyID != "MICS")
            {
                throw new ArgumentException("CompanyID MUST be \"MICS\". Use \"UHF_UID class instead\"");
            }
            this.CompanyID = _uidQC.CompanyID;
            // At least two characters are needed because indices 0 and 1 are read right after this
            // check.
            if (_uidQC.CompanyProductInfo.Length < 2)
            {
                throw new ArgumentException("Not enough product info chars!");
            }
            this.ProductGroup = _uidQC.CompanyProductInfo[0];
            this.ProductCode = _uidQC.CompanyProductInfo[1];
            // A space means no product version; UIDString uses this value to choose the shorter
            // format.
            this.ProductVersion = ' ';
            // Groups H, K, L, M, N, O, P and U carry a version character at index 2, and their
            // serial number starts at index 3. For example, "HA1000123" gives group 'H', code 'A',
            // version '1' and SerNum "000123".
            switch (this.ProductGroup)
            {
                case 'H':
                case 'K':
                case 'L':
                case 'M':
                case 'N':
                case 'O':
                case 'P':
                case 'U':
                    if (_uidQC.CompanyProductInfo.Length < 3)
                    {
                        throw new ArgumentException("Not enough product info chars!");
                    }
                    this.ProductVersion = _uidQC.CompanyProductInfo[2];
                    // With exactly three characters this gives an empty SerNum, which is accepted.
                    this.SerNum = _uidQC.CompanyProductInfo.Substring(3);
                    break;

                default:
                    // Other groups have no version, so the serial number starts at index 2. For
                    // example, "XB…" gives group 'X', code 'B' and the rest as SerNum.
                    this.SerNum = _uidQC.CompanyProductInfo.Substring(2);
                    // Only product code 'B' has its serial number checked; any other code accepts
                    // any SerNum.
                    switch (this.ProductCode)
                    {
                        case 'B':
                            // The first four characters of the serial hold a hex checksum and the
                            // rest is the checked payload, so at least ten characters are
                            // required.
                            if (this.SerNum.Length < 10)
                            {
                                throw new System.ArgumentException("Not enough SerNum chars!");
                            }
                            //Check SerNum!
                            {
                                // A CRC-16 is computed over the ASCII bytes of the serial after
                                // its first four characters, using the constants 0xFFFF and
                                // 0xB0C1. The result is rendered as a hex string.
                                byte[] asciiBytes = ASCII.ToByteArray(this.SerNum.Substring(4));
                                string crcStr = HEXString.FromByteArray(
                                                                        Checksum.GetCRC16(
                                                                                                     0xFFFF,
                                                                                                     0xB0C1,
                                                                                                     asciiBytes,
                                                                                                     false
                                                                                                  )
                                                                        );
                                // The hex string must equal the first four serial characters
                                // exactly, so the letter case produced by HEXString must match the
                                // case stored in the UID.
                                if (crcStr.CompareTo(this.SerNum.Substring(0, 4)) != 0)
                                {
                                    throw new System.ArgumentException("Something is wrong with the SerNum");
                                }
                            }
                            break;
                    }
                    break;
            }
        }

        public UHF_TagUID_MSS(String _UID)
            : this(new UHF_TagUID_QC(_UID))
        {
        }

        /// <summary>
        /// The chained constructor runs first, so the raw bytes are stored only after all checks
        /// have passed. If a check throws, no instance exists.
        /// </summary>
        public UHF_TagUID_MSS(byte[] _uidBytes)
            : this(new UHF_TagUID_QC(_uidBytes))
        {
            this.m_UidBytes = _uidBytes;
        }

        /// <summary>
        /// Example: agency "UN", group 'H', code 'A', version '1' and SerNum "000123" give
        /// "25S-UN-MICS-H A 1 000123". Without a version the result is "25S-UN-MICS-H A 000123".
        /// </summary>
        public string UIDString
        {
            get
            {
                if (this.ProductVersion != ' ')
                {
                    return string.Format(
                                         "{0}-{1}-{2}-{3} {4} {5} {6}",
                                         DataIdentifier,
                                         IssuingAgencyCode,
                                         CompanyID,
                                         ProductGroup,
                                         ProductCode,
                                         ProductVersion,
                                         SerNum
                                        );
                }
                return 
                        string.Format(
                                      "{0}-{1}-{2}-{3} {4} {5}",
                                      DataIdentifier,
                                      IssuingAgencyCode,
                                      CompanyID,
                                      ProductGroup,
                                      ProductCode,
                                      SerNum
                                      );
                }
        }

        /// <summary>
        /// Returns the same array that was passed to the constructor, so changes the caller makes
        /// to it are visible here.
        /// </summary>
        public byte[] GetUIIBytes()
        {
            return this.m_UidBytes;
        }

        /// <summary>
        /// Every line ends with "\n". When there is no version, ProductVersion prints as a single
        /// space.
        /// </summary>
        public override string ToString()
        {
            string toString = "";

            toString += string.Format("UII: {0}\n", this.UIDString);
            toString += string.Format("DataIdentifier: {0}\n", this.DataIdentifier);
            toString += string.Format("IssuingAgencyCode: {0}\n", this.IssuingAgencyCode);
            toString += string.Format("Company: {0}\n", this.CompanyID);
            toString += string.Format("ProductGroup: {0}\n", this.ProductGroup);
            toString += string.Format("ProductCode: {0}\n", this.ProductCode);
            toString += string.Format("ProductVersion: {0}\n", this.ProductVersion);
            toString += string.Format("SerNum: {0}\n", this.SerNum);

            return toString;
        }
    };
}
