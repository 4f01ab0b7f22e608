/*
 * Holds a seal's property fields (type, name, certificates, creation date, validity start and
 * end). They are loaded from XML or from one of two ASN.1 layouts and written back as a
 * PropertyInfo XML node. SES_SealInfo drives it and passes the flag that picks the ASN.1 layout.
 * Dates end up as formatted strings and certificates as base64 strings, so both paths feed the
 * same fields. Each loader logs exceptions and returns false instead of throwing.
 */
namespace CaltaLio.seal
{
    using iTextSharp.text.pdf;
    using Org.BouncyCastle.Asn1;
    using System;
    using System.Collections.Generic;
    using System.Xml;
    internal class SES_ESPropertyInfo
    {
        private string type = "";
        private string name = "";
        /// <summary>
        /// Base64 certificate strings; LoadByXML may replace this list with the one XmlUtil
        /// returns.
        /// </summary>
        private List<string> certlist = new List<string>();
        private string createDate = "";
        private string validStart = "";
        private string validEnd = "";
        public static readonly string Key_PropertyInfo = "PropertyInfo";
        public static readonly string Key_Type = "type";
        public static readonly string Key_Name = "name";
        public static readonly string Key_Cert = "cert";
        public static readonly string Key_CreateDate = "createDate";
        public static readonly string Key_ValidStart = "validStart";
        public static readonly string Key_ValidEnd = "validEnd";

        /// <summary>
        /// Writes one cert node per list entry, in list order, between name and createDate; an
        /// empty list writes no cert nodes.
        /// </summary>
        public string GetXMLStr()
        {
            string xml = "";
            xml = xml + XmlUtil.GenNodeStr(Key_Type, this.type);
            xml = xml + XmlUtil.GenNodeStr(Key_Name, this.name);
            for (int i = 0; i < this.certlist.Count; i++)
            {
                xml = xml + XmlUtil.GenNodeStr(Key_Cert, this.certlist[i]);
            }
            xml = xml + XmlUtil.GenNodeStr(Key_CreateDate, this.createDate);
            xml = xml + XmlUtil.GenNodeStr(Key_ValidStart, this.validStart);
            xml = xml + XmlUtil.GenNodeStr(Key_ValidEnd, this.validEnd);
            return XmlUtil.GenNodeStr(Key_PropertyInfo, xml, false);
        }

        /// <summary>
        /// Only the PropertyInfo element and a non-empty type are required; name is taken as
        /// returned, even if it is empty or null.
        /// </summary>
        public bool LoadByXML(XmlElement sealInfo)
        {
            bool isOk = true;
            try
            {
                // Clearing first means a previous load's certificates do not survive when no cert
                // list comes back.
                this.certlist.Clear();
                XmlElement element = null;
                string str = null;
                element = XmlUtil.GetElement(sealInfo, Key_PropertyInfo);
                if (element == null)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                str = XmlUtil.GetElementText(element, Key_Type);
                if (string.IsNullOrEmpty(str))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                this.type = str;
                str = XmlUtil.GetElementText(element, Key_Name);
                this.name = str;
                List<string> list = XmlUtil.GetElementTextList(element, Key_Cert);
                if (list != null)
                {
                    // The returned list is adopted as is rather than copied into certlist.
                    this.certlist = list;
                }
                str = XmlUtil.GetElementText(element, Key_CreateDate);
                // Dates overwrite only when present, so a missing date keeps its earlier value,
                // which is the empty string on a fresh object.
                if (!string.IsNullOrEmpty(str))
                {
                    this.createDate = str;
                }
                str = XmlUtil.GetElementText(element, Key_ValidStart);
                if (!string.IsNullOrEmpty(str))
                {
                    this.validStart = str;
                }
                str = XmlUtil.GetElementText(element, Key_ValidEnd);
                if (!string.IsNullOrEmpty(str))
                {
                    this.validEnd = str;
                }
            }
            catch (Exception exception)
            {
                tgLog.logWrite(exception);
                isOk = false;
            }
            return isOk;
        }

        /// <summary>
        /// Reads the integer type at index 0 and the UTF8 name at index 1 in both layouts. The flag
        /// decides where the dates sit and whether certificates are read.
        /// </summary>
        public bool LoadByAsn1(Asn1Sequence asn1PropertyInfo, bool isGuoBanSeal = false)
        {
            bool isOk = true;
            try
            {
                this.certlist.Clear();
                DerInteger typeInt = (DerInteger) asn1PropertyInfo[0];
                this.type = typeInt.ToString();
                DerUtf8String nameString = (DerUtf8String) asn1PropertyInfo[1];
                this.name = nameString.GetString();
                // In this layout the dates are generalized times at indices 4 to 6, formatted by
                // TGUtils. No certificates are read, so certlist stays empty after the clear
                // above.
                if (isGuoBanSeal)
                {
                    DerGeneralizedTime createTime = (DerGeneralizedTime) asn1PropertyInfo[4];
                    this.createDate = TGUtils.FormartDerGeneralizedTime(createTime);
                    DerGeneralizedTime validStartTime = (DerGeneralizedTime) asn1PropertyInfo[5];
                    this.validStart = TGUtils.FormartDerGeneralizedTime(validStartTime);
                    DerGeneralizedTime validEndTime = (DerGeneralizedTime) asn1PropertyInfo[6];
                    this.validEnd = TGUtils.FormartDerGeneralizedTime(validEndTime);
                }
                else
                {
                    // Otherwise index 2 is a sequence of octet strings, each stored as base64. The
                    // three UTC times at indices 3 to 5 are turned to local time and formatted
                    // with TGUtils.DataTimeFormart.
                    Asn1Sequence sequence = (Asn1Sequence) asn1PropertyInfo[2];
                    for (int i = 0; i < sequence.Count; i++)
                    {
                        DerOctetString certOctets = (DerOctetString) sequence[i];
                        string item = Convert.ToBase64String(certOctets.GetOctets());
                        this.certlist.Add(item);
                    }
                    DerUtcTime createUtc = (DerUtcTime) asn1PropertyInfo[3];
                    this.createDate = createUtc.ToDateTime().ToLocalTime().ToString(TGUtils.DataTimeFormart);
                    DerUtcTime validStartUtc = (DerUtcTime) asn1PropertyInfo[4];
                    this.validStart = validStartUtc.ToDateTime().ToLocalTime().ToString(TGUtils.DataTimeFormart);
                    DerUtcTime validEndUtc = (DerUtcTime) asn1PropertyInfo[5];
                    this.validEnd = validEndUtc.ToDateTime().ToLocalTime().ToString(TGUtils.DataTimeFormart);
                }
            }
            catch (Exception exception)
            {
                tgLog.logWrite(exception);
                isOk = false;
            }
            return isOk;
        }

        public string Name
        {
            get
            {
                return this.name;
            }
        }

        public string Type
        {
            get
            {
                return this.type;
            }
        }
    }
}
