/*
 * Represents a whole seal made of a header, seal info and signing info. It is loaded either from
 * base64-encoded UTF-8 XML or from DER-encoded ASN.1 bytes, and rendered back to XML. Each loader
 * fills the parts in the order header, seal info, sign info. Only on success does it store the
 * input as base64 in Data. Exceptions are logged through tgLog and reported as false.
 */
namespace CaltaLio.seal
{
    using iTextSharp.text.pdf;
    using Org.BouncyCastle.Asn1;
    using System;
    using System.Text;
    using System.Xml;
    internal class SESeal
    {
        private SES_Header header;
        public static readonly string Key_Seal = "Seal";
        private string data = "";
        private SES_SealInfo sealInfo;
        private SES_SignInfo signInfo;

        public SESeal()
        {
            this.header = new SES_Header();
            this.sealInfo = new SES_SealInfo();
            this.signInfo = new SES_SignInfo();
        }

        /// <summary>
        /// With isToB64 true the XML is encoded as UTF-8 and then as base64, the same form
        /// LoadByXML accepts.
        /// </summary>
        public string GetXMLStr(bool isToB64)
        {
            string str = this.header.GetXMLStr();
            str = str + this.sealInfo.GetXMLStr();
            str = str + this.signInfo.GetXMLStr();
            string s = XmlUtil.GenNodeStr(Key_Seal, str, false);
            if (isToB64)
            {
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
            }
            return s;
        }

        /// <summary>
        /// sealData must be base64 of UTF-8 XML; bad base64 or bad XML throws into the catch. Each
        /// part finds its own child element under the document element by name.
        /// </summary>
        public bool LoadByXML(string sealData, XmlElement wmEle)
        {
            bool isOk = true;
            try
            {
                byte[] bytes = Convert.FromBase64String(sealData);
                XmlElement root = null;
                XmlDocument document = new XmlDocument();
                document.LoadXml(Encoding.UTF8.GetString(bytes));
                root = document.DocumentElement;
                if (!this.header.LoadByXML(root))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                if (!this.sealInfo.LoadByXML(root, wmEle))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                if (!this.signInfo.LoadByXML(root))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                // Data is set last, so a failed load keeps the previous value, although some parts
                // may already be partly filled.
                this.data = sealData;
            }
            catch (Exception exception)
            {
                tgLog.logWrite(exception);
                isOk = false;
            }
            return isOk;
        }

        /// <summary>
        /// Element 0 of the outer sequence is always read as the seal-info sequence. An outer
        /// sequence with four elements selects the layout where the signing fields are its
        /// siblings.
        /// </summary>
        public bool LoadByAsn1(byte[] sealData)
        {
            bool isOk = true;
            try
            {
                Asn1InputStream asn1Inp = new Asn1InputStream(sealData);
                Asn1Sequence seq = (Asn1Sequence)asn1Inp.ReadObject();
                Asn1Sequence asn1SealInfo = (Asn1Sequence)seq[0];
                // Example: an outer count other than 4, such as 2, gives false, and sign info is
                // read from nested element 1. A count of 4 gives true, and the outer sequence
                // itself is passed, where SES_SignInfo reads indices 1 to 3.
                bool isGuoBanSeal = 4 == seq.Count;
                if (!this.header.LoadByAsn1(asn1SealInfo))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                if (!this.sealInfo.LoadByAsn1(asn1SealInfo, isGuoBanSeal))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                if (isGuoBanSeal)
                {
                    if (!this.signInfo.LoadByAsn1(seq, isGuoBanSeal))
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                    }
                }
                else
                {
                    Asn1Sequence asn1SignInfo = (Asn1Sequence)seq[1];
                    if (!this.signInfo.LoadByAsn1(asn1SignInfo, isGuoBanSeal))
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                    }
                }
                // After a successful load Data is a base64 string for both input kinds.
                this.data = Convert.ToBase64String(sealData);
            }
            catch (Exception exception)
            {
                tgLog.logWrite(exception);
                isOk = false;
            }
            return isOk;
        }

        public string Data
        {
            get
            {
                return this.data;
            }
        }

        public SES_SealInfo SealInfo
        {
            get
            {
                return this.sealInfo;
            }
        }
    }
}
