/*
 * Holds a seal's picture type, base64 image data, width and height, plus an optional watermark.
 * These are filled either from an XML SealInfo element or from an ASN.1 sequence, and written back
 * as a PictrueInfo XML node. SES_SealInfo owns one instance and calls one of its Load methods.
 * Each loader logs any exception through tgLog and reports failure as false rather than throwing.
 * The XML path keeps sizes as written, while the ASN.1 path rescales integer sizes.
 */
namespace CaltaLio.seal
{
    using iTextSharp.text.pdf;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using System;
    using System.Text;
    using System.Xml;
    internal class SES_ESPictrueInfo
    {
        /// <summary>
        /// width starts at 0f and height at the float default 0, so an instance that was never
        /// loaded reports a zero size.
        /// </summary>
        private float width = 0f;
        private float height;
        private string type = "";
        private string data = "";
        /// <summary>
        /// Stays null until LoadByXML receives a watermark element; the ASN.1 loader never sets it.
        /// </summary>
        private SES_WaterMark wm;
        public static readonly string Key_PictrueInfo = "PictrueInfo";
        public static readonly string Key_Type = "type";
        public static readonly string Key_Data = "data";
        public static readonly string Key_Width = "width";
        public static readonly string Key_Height = "height";

        public SES_ESPictrueInfo()
        {
        }

        /// <summary>
        /// Takes the picture data as given; type and sizes stay at their defaults.
        /// </summary>
        public SES_ESPictrueInfo(string imgB64)
        {
            this.data = imgB64;
        }

        public string GetXMLStr()
        {
            string xml = "";
            xml = xml + XmlUtil.GenNodeStr(Key_Type, this.type);
            xml = xml + XmlUtil.GenNodeStr(Key_Data, this.data);
            xml = xml + XmlUtil.GenNodeStr(Key_Width, this.width);
            xml = xml + XmlUtil.GenNodeStr(Key_Height, this.height);
            return XmlUtil.GenNodeStr(Key_PictrueInfo, xml, false);
        }

        public string Data
        {
            get
            {
                return this.data;
            }
            set
            {
                this.data = value;
            }
        }

        public float Width
        {
            get
            {
                return this.width;
            }
            set
            {
                this.width = value;
            }
        }

        public float Height
        {
            get
            {
                return this.height;
            }
            set
            {
                this.height = value;
            }
        }

        public SES_WaterMark WaterMark
        {
            get
            {
                return this.wm;
            }
            set
            {
                this.wm = value;
            }
        }

        /// <summary>
        /// Splits on '|' so data may carry several base64 images. Data without a '|' gives a
        /// one-element array, and empty data gives an array holding one empty string.
        /// </summary>
        public string[] PicDataB64List()
        {
            return this.data.Split(new char[] { '|' });
        }

        /// <summary>
        /// Reads from the PictrueInfo child of sealInfo; type, data, width and height must all be
        /// non-empty, or TGErrorMsg.ThrowErrMsg is called. Fields are assigned as each one is read,
        /// so a failure part way leaves the earlier fields updated. The result is false on any
        /// caught exception; otherwise it is the watermark's load result when wmEle is given, or
        /// true.
        /// </summary>
        public bool LoadByXML(XmlElement sealInfo, XmlElement wmEle)
        {
            bool isOk = true;
            try
            {
                XmlElement element = null;
                string str = null;
                element = XmlUtil.GetElement(sealInfo, Key_PictrueInfo);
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
                str = XmlUtil.GetElementText(element, Key_Data);
                if (string.IsNullOrEmpty(str))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                this.data = str;
                str = XmlUtil.GetElementText(element, Key_Width);
                if (string.IsNullOrEmpty(str))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                // Convert.ToSingle parses with the current culture; text that is not a number
                // raises an exception, which the catch turns into false.
                this.width = Convert.ToSingle(str);
                str = XmlUtil.GetElementText(element, Key_Height);
                if (string.IsNullOrEmpty(str))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                this.height = Convert.ToSingle(str);
                // A failed watermark load still leaves wm set to the new object, whose IsUseWM is
                // then false.
                if (wmEle != null)
                {
                    this.wm = new SES_WaterMark();
                    isOk = this.wm.LoadByXML(wmEle);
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
        /// Expects the sequence as IA5String type, octet-string image bytes, integer width and
        /// integer height. An element of the wrong type fails its cast, which returns false.
        /// </summary>
        public bool LoadByAsn1(Asn1Sequence asn1PictrueInfo)
        {
            bool isOk = true;
            try
            {
                DerIA5String typeString = (DerIA5String) asn1PictrueInfo[0];
                this.type = typeString.GetString();
                DerOctetString dataOctets = (DerOctetString) asn1PictrueInfo[1];
                // Raw image bytes are stored as base64, so Data has the same form as on the XML
                // path.
                this.data = Convert.ToBase64String(dataOctets.GetOctets());
                DerInteger widthInt = (DerInteger) asn1PictrueInfo[2];
                this.width = widthInt.Value.IntValue;
                DerInteger heightInt = (DerInteger) asn1PictrueInfo[3];
                this.height = heightInt.Value.IntValue;
                // Both sizes are scaled by 96/25.4, about 3.78: a width of 40 becomes about
                // 151.18, and a height of 50 becomes about 188.98.
                this.width = (this.width * 96f) / 25.4f;
                this.height = (this.height * 96f) / 25.4f;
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
