/*
 * Splits a parsed UHF_TagUID whose issuing agency is "QC" into a four-character company id and the
 * remaining product info, and formats them as text. The string and byte constructors build the
 * UHF_TagUID first and then run the main constructor's checks, so all three reject the same input.
 */
using System;

namespace caltatra.DevTools.DataStructures.UHF
{
    public class UHF_TagUID_QC
    {
        public string DataIdentifier;
        public string IssuingAgencyCode;
        public string CompanyID;
        public string CompanyProductInfo;
        
        private byte[] m_UidBytes;

        public UHF_TagUID_QC(UHF_TagUID _uid)
        {
	        DataIdentifier = _uid.DataIdentifier;

	        if( _uid.IssuingAgencyCode != "QC" )
            {
                throw new ArgumentException("Issuing Agency MUST be \"QC\"");
            }
	        IssuingAgencyCode = _uid.IssuingAgencyCode;

	        //for EDC CIDs CompanyID are the first 4 bytes!
	        if( _uid.CompanyData.Length < 4 )
            {
                throw new ArgumentException("CompanyID Length must be 4 for Euro Data Council CIDs");
            }

	        // Example: CompanyData "ABCD1234" gives CompanyID "ABCD" and CompanyProductInfo
	        // "1234"; exactly four characters leave the product info empty.
	        CompanyID = _uid.CompanyData.Substring(0,4);
	        CompanyProductInfo = _uid.CompanyData.Substring(4, _uid.CompanyData.Length - 4);
        }

        public UHF_TagUID_QC(string _uidStr) : this(new UHF_TagUID(_uidStr))
        {
        }
        
        public UHF_TagUID_QC(byte[] _uidBytes) : this(new UHF_TagUID(_uidBytes))
        {
	        // Runs only after the chained constructor succeeded; the other two constructors leave
	        // m_UidBytes null, so GetUIIBytes returns null for them.
	        m_UidBytes = _uidBytes;
        }

        public string UIDString
        {
            get
            {
                return string.Format("{0}-{1}-{2}-{3}", DataIdentifier, IssuingAgencyCode, CompanyID, CompanyProductInfo);
            }
        }


        public byte[] GetUIIBytes()
        {
	        return  m_UidBytes;
        }

        public override string ToString()
        {
            string msg = "";

            msg += string.Format("UII: {0}\n", UIDString);
            msg += string.Format("DataIdentifier: {0}\n", DataIdentifier);
            msg += string.Format("IssuingAgencyCode: {0}\n", IssuingAgencyCode);
            msg += string.Format("CompanyID: {0}\n", CompanyID);
            msg += string.Format("Company ProductInfo: {0}\n", CompanyProductInfo);

            return msg;
        }
    }
}
