/*
 * Splits a tag identifier text into a data identifier, an issuing agency code and company data.
 * The text constructor finds the identifier with a regular expression, then sizes the agency code
 * from the first character after it. The byte constructor first turns the bytes into text with
 * ASCII_6bit.ToASCIIString and keeps the bytes for GetUIIBytes. If the expression finds no match,
 * all three parts stay null and nothing is thrown.
 */
using System;
using System.Text.RegularExpressions;

using caltatra.DevTools.Converter;

namespace caltatra.DevTools.DataStructures.UHF
{
    public class UHF_TagUID
    {
        public String DataIdentifier;
        public String IssuingAgencyCode;
        public String CompanyData;

        /// <summary>
        /// Set only by the byte constructor; when built from text it stays null, and GetUIIBytes
        /// returns null.
        /// </summary>
        private byte[] m_UidBytes;

        public UHF_TagUID(String _UID)
        {
            // Matches up to three digits then one capital letter at a word boundary, e.g. "25S" in
            // "25SUN12345".
            Regex regDataId = new Regex(@"\b\d{0,3}[A-Z]");
            if (regDataId.IsMatch(_UID))
            {
                DataIdentifier = regDataId.Match(_UID).Value;

                // This takes the text after the identifier, wherever the match begins.
                int restStart = regDataId.Match(_UID).Index + DataIdentifier.Length;
                String rest = _UID.Substring(restStart, _UID.Length - restStart);
                // The first character after the identifier decides the code length: digits or A–J
                // give 1 character, K gives 3, L–U give 2, anything above U gives 3. No character,
                // characters below '0' or a text shorter than its code throw.
                if (rest.Length > 0 && rest[0] >= '0')
                {
                    // Comparisons go by character code, so characters between '9' and 'A', such as
                    // ':' or '@', also take the one-character branch below.
                    if (rest[0] <= '9')
                    {//1 letter IAC
                        // No length check is needed: rest has at least one character here, and
                        // CompanyData may come out empty.
                        IssuingAgencyCode = rest.Substring(0, 1);
                        CompanyData = rest.Substring(1, rest.Length - 1);
                    }
                    else if (rest[0] <= 'J')
                    {//1 letter IAC
                        IssuingAgencyCode = rest.Substring(0, 1);
                        CompanyData = rest.Substring(1, rest.Length - 1);
                    }
                    else if (rest[0] <= 'K')
                    {//3 letter IAC
                        if (rest.Length < 3)
                            throw new ArgumentException("Text too short for its IAC");
                        IssuingAgencyCode = rest.Substring(0, 3);
                        CompanyData = rest.Substring(3, rest.Length - 3);
                    }
                    else if (rest[0] <= 'U')
                    {//2 letter IAC
                        // e.g. rest "UN12345" gives code "UN" and company data "12345".
                        if (rest.Length < 2)
                            throw new ArgumentException("Text too short for its IAC");
                        IssuingAgencyCode = rest.Substring(0, 2);
                        CompanyData = rest.Substring(2, rest.Length - 2);
                    }
                    else
                    {//3 letter IAC
                        // Lower-case letters land here too, being above 'U' in character code,
                        // e.g. "abc1" gives code "abc" and company data "1".
                        if (rest.Length < 3)
                            throw new ArgumentException("Text too short for its IAC");
                        IssuingAgencyCode = rest.Substring(0, 3);
                        CompanyData = rest.Substring(3, rest.Length - 3);
                    }
                }
                else
                {
                    throw new ArgumentException("IAC not supported");
                }
            }
        }

        /// <summary>
        /// The chained constructor parses the converted text first, so if it throws, the bytes are
        /// never stored. The caller's array itself is kept, so later changes to it show through
        /// GetUIIBytes.
        /// </summary>
        public UHF_TagUID(byte[] _uidBytes)
            : this(ASCII_6bit.ToASCIIString(_uidBytes, 0))
        {
            m_UidBytes = _uidBytes;
        }

        /// <summary>
        /// Joins the parts with hyphens, e.g. "25S-UN-12345"; null parts format as empty, giving
        /// "--".
        /// </summary>
        public String UIDString
        {
            get
            {
                return String.Format("{0}-{1}-{2}", DataIdentifier, IssuingAgencyCode, CompanyData);
            }
        }

        public byte[] GetUIIBytes()
        {
            return m_UidBytes;
        }

        public override String ToString()
        {
            String stringToReturn = "";
            stringToReturn += String.Format("UII: {0}\n", UIDString);
            stringToReturn += String.Format("DataIdentifier: {0}\n", DataIdentifier);
            stringToReturn += String.Format("IssuingAgencyCode: {0}\n", IssuingAgencyCode);
            stringToReturn += String.Format("CompanyData: {0}\n", CompanyData);
            return stringToReturn;
        }
    }
}
