/*
 * Holds the seal header fields ID, version, Vid and length. They are read from a Header XML
 * element or from the first element of the ASN.1 seal-info sequence, and written back as a Header
 * XML node. SESeal loads it before the other parts, and both loaders log exceptions and return
 * false instead of throwing.
 */
namespace CaltaLio.seal
{
    using iTextSharp.text.pdf;
    using Org.BouncyCastle.Asn1;
    using System;
    using System.Xml;
    internal class SES_Header
    {
        private string id = "";
        private string version = "";
        private string vid = "";
        private string length = "";
        public static readonly string Key_Header = "Header";
        public static readonly string Key_ID = "ID";
        public static readonly string Key_Version = "version";
        public static readonly string Key_Vid = "Vid";
        public static readonly string Key_Length = "length";

        /// <summary>
        /// Children go out as ID, version, Vid, length; length is written even when empty.
        /// </summary>
        public string GetXMLStr()
        {
            string xml = "";
            xml = xml + XmlUtil.GenNodeStr(Key_ID, this.id);
            xml = xml + XmlUtil.GenNodeStr(Key_Version, this.version);
            xml = xml + XmlUtil.GenNodeStr(Key_Vid, this.vid);
            xml = xml + XmlUtil.GenNodeStr(Key_Length, this.length);
            return XmlUtil.GenNodeStr(Key_Header, xml, false);
        }

        /// <summary>
        /// ID, version and Vid must be non-empty; length is optional and keeps its previous value
        /// when absent.
        /// </summary>
        public bool LoadByXML(XmlElement root)
        {
            bool isOk = true;
            try
            {
                string str = null;
                XmlElement element = XmlUtil.GetElement(root, Key_Header);
                if (element == null)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                str = XmlUtil.GetElementText(element, Key_ID);
                if (string.IsNullOrEmpty(str))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                this.id = str;
                str = XmlUtil.GetElementText(element, Key_Version);
                if (string.IsNullOrEmpty(str))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                this.version = str;
                str = XmlUtil.GetElementText(element, Key_Vid);
                if (string.IsNullOrEmpty(str))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                this.vid = str;
                str = XmlUtil.GetElementText(element, Key_Length);
                if (!string.IsNullOrEmpty(str))
                {
                    this.length = str;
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
        /// Takes the whole seal-info sequence and reads its element 0 as a nested sequence of
        /// IA5String ID, integer version and IA5String Vid. length is not set here, so after an
        /// ASN.1 load it stays at its previous value.
        /// </summary>
        public bool LoadByAsn1(Asn1Sequence asn1SealInfo)
        {
            bool isOk = true;
            try
            {
                Asn1Sequence sequence = (Asn1Sequence) asn1SealInfo[0];
                DerIA5String idString = (DerIA5String) sequence[0];
                this.id = idString.GetString();
                DerInteger versionInt = (DerInteger) sequence[1];
                // The version integer is kept as a string so it fits the same field the XML path
                // fills.
                this.version = versionInt.ToString();
                DerIA5String vidString = (DerIA5String) sequence[2];
                this.vid = vidString.GetString();
            }
            catch (Exception exception)
            {
                tgLog.logWrite(exception);
                isOk = false;
            }
            return isOk;
        }
    }
}
