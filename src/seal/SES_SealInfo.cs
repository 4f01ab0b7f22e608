/*
 * Groups a seal's esID with its property and picture parts and moves them through XML or ASN.1 in
 * one step. Each Load call fills esID first, then delegates to SES_ESPropertyInfo and then to
 * SES_ESPictrueInfo. A false from either is passed to TGErrorMsg.ThrowErrMsg, and the catch logs
 * and returns false. Both sub-objects are created with the instance and reused across loads.
 */
namespace CaltaLio.seal
{
    using iTextSharp.text.pdf;
    using Org.BouncyCastle.Asn1;
    using System;
    using System.Text;
    using System.Xml;
    internal class SES_SealInfo
    {
        private string esID = "";
        public static readonly string Key_SealInfo = "SealInfo";
        public static readonly string Key_EsID = "esID";
        private SES_ESPropertyInfo property = new SES_ESPropertyInfo();
        private SES_ESPictrueInfo picture = new SES_ESPictrueInfo();

        /// <summary>
        /// Output order is esID, PropertyInfo, PictrueInfo inside SealInfo, and the XML loader
        /// reads these back by name.
        /// </summary>
        public string GetXMLStr()
        {
            string xml = "";
            xml = xml + XmlUtil.GenNodeStr(Key_EsID, this.esID);
            xml = xml + this.property.GetXMLStr();
            xml = xml + this.picture.GetXMLStr();
            return XmlUtil.GenNodeStr(Key_SealInfo, xml, false);
        }

        public SES_ESPictrueInfo Picture
        {
            get
            {
                return this.picture;
            }
        }

        public SES_ESPropertyInfo Property
        {
            get
            {
                return this.property;
            }
        }

        /// <summary>
        /// wmEle goes straight to the picture loader, so a watermark failure also makes this load
        /// fail.
        /// </summary>
        public bool LoadByXML(XmlElement root, XmlElement wmEle)
        {
            bool isOk = true;
            try
            {
                XmlElement element = null;
                string str = null;
                element = XmlUtil.GetElement(root, Key_SealInfo);
                if (element == null)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                str = XmlUtil.GetElementText(element, Key_EsID);
                if (string.IsNullOrEmpty(str))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                this.esID = str;
                if (!this.property.LoadByXML(element))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                if (!this.picture.LoadByXML(element, wmEle))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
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
        /// Index 0 of the sequence is the header part read by SES_Header, so this method starts at
        /// index 1 for esID, then reads index 2 for properties and index 3 for the picture.
        /// </summary>
        public bool LoadByAsn1(Asn1Sequence asn1SealInfo, bool isGuoBanSeal = false)
        {
            bool isOk = true;
            try
            {
                DerIA5String esIDString = (DerIA5String) asn1SealInfo[1];
                this.esID = esIDString.GetString();
                Asn1Sequence asn1PropertyInfo = (Asn1Sequence) asn1SealInfo[2];
                // The layout flag only affects the property part; the picture part is read the
                // same way for both layouts.
                if (!this.property.LoadByAsn1(asn1PropertyInfo, isGuoBanSeal))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                Asn1Sequence asn1PictrueInfo = (Asn1Sequence) asn1SealInfo[3];
                if (!this.picture.LoadByAsn1(asn1PictrueInfo))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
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
