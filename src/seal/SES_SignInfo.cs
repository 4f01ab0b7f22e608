/*
 * Holds the signer certificate, signature algorithm and signature value of a seal as strings. They
 * are read from a SignInfo XML element or from ASN.1, and written back as a SignInfo XML node.
 * SESeal chooses which ASN.1 sequence to pass and whether the offset layout applies. Both loaders
 * log exceptions and return false rather than throwing.
 */
namespace CaltaLio.seal
{
    using iTextSharp.text.pdf;
    using Org.BouncyCastle.Asn1;
    using System;
    using System.Xml;
    internal class SES_SignInfo
    {
        private string cert = "";
        private string signatureAlgorithm = "";
        private string signData = "";
        public static readonly string Key_SignInfo = "SignInfo";
        public static readonly string Key_Cert = "cert";
        public static readonly string Key_SignatureAlgorithm = "signatureAlgorithm";
        public static readonly string Key_SignData = "signData";

        /// <summary>
        /// Children go out as cert, signatureAlgorithm, signData, the names LoadByXML reads back.
        /// </summary>
        public string GetXMLStr()
        {
            string xml = "";
            xml = xml + XmlUtil.GenNodeStr(Key_Cert, this.cert);
            xml = xml + XmlUtil.GenNodeStr(Key_SignatureAlgorithm, this.signatureAlgorithm);
            xml = xml + XmlUtil.GenNodeStr(Key_SignData, this.signData);
            return XmlUtil.GenNodeStr(Key_SignInfo, xml, false);
        }

        /// <summary>
        /// All three values must be non-empty; they are stored as the XML text without any
        /// decoding.
        /// </summary>
        public bool LoadByXML(XmlElement root)
        {
            bool isOk = true;
            try
            {
                XmlElement element = null;
                string str = null;
                element = XmlUtil.GetElement(root, Key_SignInfo);
                if (element == null)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                str = XmlUtil.GetElementText(element, Key_Cert);
                if (string.IsNullOrEmpty(str))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                this.cert = str;
                str = XmlUtil.GetElementText(element, Key_SignatureAlgorithm);
                if (string.IsNullOrEmpty(str))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                this.signatureAlgorithm = str;
                str = XmlUtil.GetElementText(element, Key_SignData);
                if (string.IsNullOrEmpty(str))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                this.signData = str;
            }
            catch (Exception exception)
            {
                tgLog.logWrite(exception);
                isOk = false;
            }
            return isOk;
        }

        /// <summary>
        /// The flag shifts every index by one, because SESeal then passes the outer seal sequence,
        /// whose element 0 is the seal info. Cert, algorithm and signature then sit at 1, 2, 3
        /// instead of 0, 1, 2.
        /// </summary>
        public bool LoadByAsn1(Asn1Sequence asn1SignInfo, bool isGuoBanSeal = false)
        {
            bool isOk = true;
            try
            {
                int offset = 0;
                if (isGuoBanSeal)
                {
                    offset = 1;
                }
                DerOctetString certOctets = (DerOctetString) asn1SignInfo[offset];
                this.cert = Convert.ToBase64String(certOctets.GetOctets());
                DerObjectIdentifier algorithmOid = (DerObjectIdentifier) asn1SignInfo[offset + 1];
                // The dotted OID string is passed as both arguments to TGUtils.GenSignMethod, and
                // its result becomes the stored algorithm name.
                this.signatureAlgorithm = TGUtils.GenSignMethod(algorithmOid.Id, algorithmOid.Id);
                DerBitString signBits = (DerBitString) asn1SignInfo[offset + 2];
                // The bit string's bytes are stored as base64, in the same form as cert.
                this.signData = Convert.ToBase64String(signBits.GetBytes());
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
