/*
 * Reads an XML signing request into certificate, algorithm, seal and placement settings, and
 * writes the result back out as a Signature XML string. LoadXml must run first: it creates
 * signList and the SESeal objects that ToXMLString and the geometry methods read. GetSealArea,
 * CovertSealArea and GetSealFieldPos turn each TGSignListData entry into PDF rectangles.
 * GetSealFieldPos gets keyword or listed positions through PdfHelper. GetPageNums expands a page
 * specification into a sorted list of page numbers.
 */
using System;
using System.Collections.Generic;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Utilities.Encoders;
using iTextSharp.text;
using CaltaLio.seal;
using Org.BouncyCastle.Utilities;
using System.Xml;
using Org.BouncyCastle.X509;
using System.Security.Cryptography;

namespace CaltaLio
{
    /// <summary>
    /// One placement from a signList element. Fields not present in the XML keep the defaults set
    /// here. picB64 is passed by reference to ImageUtil.GetImage, so that call can fill it in.
    /// </summary>
    class TGSignListData
    {
        public int index;
        public float posX;
        public float posY;
        public float width;
        public float height;
        public SESeal sealData;
        public string picB64;
        public SignTypeEnum signType = SignTypeEnum._single_page;
        public string posPage = "";
        public int posType = 1;
        public int sealOpacity = 230;
        public string keyWord = "";
        public int ignoreCase = 1;
        /// <summary>
        /// True means the seal size is the picture size times sealScale. LoadXml clears it only
        /// when both width and height are greater than 1.
        /// </summary>
        public bool isSealScale = true;
    }
    class TGSignatureInfo
    {
        public static readonly int SIGN_PARAM_UKEY_TYPE = 1;
        public static readonly int SIGN_PARAM_MOBILE_TYPE = 2;
        /// <summary>
        /// Scale for seal pictures when no explicit size is given. For example, a 100 x 80 picture
        /// is placed as 78 x 62.4.
        /// </summary>
        private const float sealScale = 0.78f;
        private const int signVer = 4;

        public string CertB64
        {
            get { return certB64; }
        }
        public X509Certificate X509Cert
        {
            get { return x509Cert; }
        }
        public string SigAlgOid
        {
            get { return sigAlgOid; }
        }
        public string Sid
        {
            get { return sid; }
        }
        public List<TGSignListData> SignList
        {
            get { return signList; }
        }
        public bool IsRealSign
        {
            get { return isRealSign; }
        }
        public string SignDate
        {
            get { return signDate; }
            set { signDate = value; }
        }
        public bool IsGuoBanSeal
        {
            get { return isGuoBanSeal; }
        }
        public int IsTopLeft
        {
            get { return isTopLeft; }
        }
        public bool IsSM2
        {
            get { return isSm2; }
        }
        public bool IsPDFP7
        {
            get { return isPDFP7; }
        }

        public PdfGState SealGState
        {
            get { return sealGState; }
        }
        /// <summary>
        /// Accepts only the thirteen blend-mode names tested below, compared as PdfName values. Any
        /// other string is logged and gives null, so sealGState is then null.
        /// </summary>
        private PdfGState StringToPdfGState(string str)
        {
            PdfGState state = null;
            PdfName name = new PdfName(str);
            if (name.CompareTo(PdfGState.BM_NORMAL) != 0 &&
                name.CompareTo(PdfGState.BM_COMPATIBLE) != 0 &&
                name.CompareTo(PdfGState.BM_MULTIPLY) != 0 &&
                name.CompareTo(PdfGState.BM_SCREEN) != 0 &&
                name.CompareTo(PdfGState.BM_OVERLAY) != 0 &&
                name.CompareTo(PdfGState.BM_DARKEN) != 0 &&
                name.CompareTo(PdfGState.BM_LIGHTEN) != 0 &&
                name.CompareTo(PdfGState.BM_COLORDODGE) != 0 &&
                name.CompareTo(PdfGState.BM_COLORBURN) != 0 &&
                name.CompareTo(PdfGState.BM_HARDLIGHT) != 0 &&
                name.CompareTo(PdfGState.BM_SOFTLIGHT) != 0 &&
                name.CompareTo(PdfGState.BM_DIFFERENCE) != 0 &&
                name.CompareTo(PdfGState.BM_EXCLUSION) != 0)
            {
                name = null;
                tgLog.logWrite("signatureGraphicGState:" + str);
            }

            if (name != null)
            {
                state = new PdfGState();
                state.BlendMode = name;
            }
            return state;
        }

        public int CheckSignArea
        {
            get { return checkSignArea; }
        }
        /// <summary>
        /// Maps 2, 3 and 4 to their enum values. Every other number, including 0 and 1, gives
        /// _single_page.
        /// </summary>
        public static SignTypeEnum ToSignTypeEnum(int type)
        {
            SignTypeEnum signType = SignTypeEnum._single_page;
            switch (type)
            {
                case 2: signType = SignTypeEnum._multi_page; break;
                case 3: signType = SignTypeEnum._qifeng_page; break;
                case 4: signType = SignTypeEnum._keyword_page; break;
            }
            return signType;
        }

        /// <summary>
        /// Set to the whole input XML once LoadXml finishes without an error.
        /// </summary>
        public string signatureInfo = "";
        String certB64 = "";
        X509Certificate x509Cert = null;
        /// <summary>
        /// Used only when the XML has neither certB64 nor sigAlgOid.
        /// </summary>
        String sigAlgOid = "1.2.840.113549.1.1.5";

        String sid = "";
        List<TGSignListData> signList;
        public bool isRealSign = false;
        String signDate = "";
        Boolean isGuoBanSeal = false;
        int isTopLeft = 0;
        String providerName = "";
        int CAType;
        int sealOpacity = 230;
        SESeal sealData = null;
        bool isSm2 = false;
        bool isPDFP7 = true;
        PdfGState sealGState = null;
        /// <summary>
        /// Taken from the CheckSignArea element. GetPageNums treats 1 as strict, meaning
        /// out-of-range or repeated pages raise an error.
        /// </summary>
        private int checkSignArea = 0;
        bool isCloud = false;
        int sigCertType = 0;


        /// <summary>
        /// Flag elements are parsed as integers and then as booleans, so "0" is false and any other
        /// number is true. Failures go through TGErrorMsg.ThrowErrMsg. The order of steps matters:
        /// the algorithm has to be settled before isSm2 is worked out, and isSm2 and isGuoBanSeal
        /// have to be known before any seal is loaded.
        /// </summary>
        public void LoadXml(string xmlInfo)
        {
            XmlElement root = null;
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading the XML does not fetch external DTDs or entities named in
            // the text.
            doc.XmlResolver = null;
            doc.LoadXml(xmlInfo);
            root = doc.DocumentElement;
            String resultStr = "";
            //云印章签章
            resultStr = XmlUtil.GetElementText(root, "isCloud");
            if (!String.IsNullOrEmpty(resultStr))
            {
                isCloud = Convert.ToBoolean(Convert.ToInt32(resultStr));
            }

            //签章证书类型
            resultStr = XmlUtil.GetElementText(root, "sigCertType");
            if (!String.IsNullOrEmpty(resultStr))
            {
                sigCertType = Convert.ToInt32(resultStr);
            }

            // The certificate's own algorithm OID replaces the default. An explicit sigAlgOid
            // element read next replaces both.
            resultStr = XmlUtil.GetElementText(root, "certB64");
            if (!String.IsNullOrEmpty(resultStr))
            {
                certB64 = resultStr;
                x509Cert = CertHelper.GetX509Cert(certB64);
                if (null == x509Cert)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_CERT_ERR);
                }
                sigAlgOid = x509Cert.SigAlgOid;
            }

            resultStr = XmlUtil.GetElementText(root, "sigAlgOid");
            if (!String.IsNullOrEmpty(resultStr))
            {
                sigAlgOid = resultStr;
            }
            // Worked out only after the final sigAlgOid is known. It decides whether a failed seal
            // load forces isGuoBanSeal.
            isSm2 = EncryptionAlgorithms.GetAlgorithm(sigAlgOid).Equals("SM2");

            resultStr = XmlUtil.GetElementText(root, "sid");
            if (!String.IsNullOrEmpty(resultStr))
            {
                sid = resultStr;
            }

            // Holds whether the most recent seal load worked. It starts true when an isGuoBanSeal
            // element is present, even one with value 0.
            bool isGaoTongSeal = false;
            resultStr = XmlUtil.GetElementText(root, "isGuoBanSeal");
            if (!String.IsNullOrEmpty(resultStr))
            {
                isGuoBanSeal = Convert.ToBoolean(Convert.ToInt32(resultStr));
                isGaoTongSeal = true;
            }

            resultStr = XmlUtil.GetElementText(root, "isTopLeft");
            if (!String.IsNullOrEmpty(resultStr))
            {
                isTopLeft = Convert.ToInt32(resultStr);
            }

            resultStr = XmlUtil.GetElementText(root, "providerName");
            if (!String.IsNullOrEmpty(resultStr))
            {
                providerName = resultStr;
            }

            resultStr = XmlUtil.GetElementText(root, "CAType");
            if (!String.IsNullOrEmpty(resultStr))
            {
                CAType = Convert.ToInt32(resultStr);
            }

            resultStr = XmlUtil.GetElementText(root, "SealGState");
            if (!String.IsNullOrEmpty(resultStr))
            {
                sealGState = StringToPdfGState(resultStr);
            }
            else
            {
                sealGState = StringToPdfGState(TGConfig.SealGState);
            }

            resultStr = XmlUtil.GetElementText(root, "CheckSignArea");
            if (!String.IsNullOrEmpty(resultStr))
            {
                checkSignArea = Convert.ToInt32(resultStr);
            }

            // The request-level seal is tried as XML first, unless isGuoBanSeal is set. If that
            // fails, or isGuoBanSeal is set, the text is Base64-decoded and loaded as ASN.1. With
            // SM2 this path also sets isGuoBanSeal, which then changes how later items load and
            // turns off isPDFP7.
            resultStr = XmlUtil.GetElementText(root, "sealData");
            if (!String.IsNullOrEmpty(resultStr))
            {
                sealData = new SESeal();
                if (!isGuoBanSeal)
                {
                    isGaoTongSeal = sealData.LoadByXML(resultStr, null);
                }
                if (!isGaoTongSeal || isGuoBanSeal)
                {
                    if (isSm2)
                    {
                        isGuoBanSeal = true;
                    }
                    byte[] bty = Convert.FromBase64String(resultStr);
                    isGaoTongSeal = sealData.LoadByAsn1(bty);
                }

                // Opacity is read only for a seal that loaded. Rendering the image once here makes
                // a broken picture fail while the request is read, not later while signing.
                if (isGaoTongSeal)
                {
                    resultStr = XmlUtil.GetElementText(root, "sealOpacity");
                    if (!String.IsNullOrEmpty(resultStr))
                    {
                        sealOpacity = Convert.ToInt32(resultStr);
                    }

                    TGSignListData data = new TGSignListData();
                    data.sealData = sealData;
                    data.sealOpacity = sealOpacity;
                    Image img = GetSealImage(data);
                    if (null == img)
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_SEAL_PIC_ERR);
                    }
                }
                // With no usable request-level seal, any signList item without its own sealData
                // fails below with TG_INVALID_VALUE.
                if (!isGaoTongSeal)
                {
                    sealData = null;
                }
            }

            // Each signList element becomes one item, with index set to its position in the XML,
            // starting at 0.
            signList = new List<TGSignListData>();
            XmlNodeList signNodeList = XmlUtil.GetElementList(root, "signList");
            for (int i = 0; i < signNodeList.Count; i++)
            {
                XmlElement signItem = (XmlElement)signNodeList.Item(i);
                TGSignListData signListItem = new TGSignListData();
                signListItem.index = i;
                resultStr = XmlUtil.GetElementText(signItem, "signType");
                if (!String.IsNullOrEmpty(resultStr))
                {
                    signListItem.signType = ToSignTypeEnum(Convert.ToInt32(resultStr));
                }

                // keyWord and ignoreCase are read only for keyword items. Other types keep the
                // empty keyword and the default of 1.
                if (SignTypeEnum._keyword_page == signListItem.signType)
                {
                    resultStr = XmlUtil.GetElementText(signItem, "keyWord");
                    if (!String.IsNullOrEmpty(resultStr))
                    {
                        signListItem.keyWord = resultStr;
                    }

                    resultStr = XmlUtil.GetElementText(signItem, "ignoreCase");
                    if (!String.IsNullOrEmpty(resultStr))
                    {
                        signListItem.ignoreCase = Convert.ToInt32(resultStr);
                    }
                }

                // posPage, posX and posY are required for every type except keyword placement.
                resultStr = XmlUtil.GetElementText(signItem, "posPage");
                if (String.IsNullOrEmpty(resultStr) && SignTypeEnum._keyword_page != signListItem.signType)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                }
                signListItem.posPage = resultStr;

                resultStr = XmlUtil.GetElementText(signItem, "posType");
                if (!String.IsNullOrEmpty(resultStr))
                {
                    signListItem.posType = Convert.ToInt32(resultStr);
                }

                resultStr = XmlUtil.GetElementText(signItem, "posX");
                if (String.IsNullOrEmpty(resultStr) && SignTypeEnum._keyword_page != signListItem.signType)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                }
                signListItem.posX = Convert.ToSingle(resultStr);

                resultStr = XmlUtil.GetElementText(signItem, "posY");
                if (String.IsNullOrEmpty(resultStr) && SignTypeEnum._keyword_page != signListItem.signType)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                }
                signListItem.posY = Convert.ToSingle(resultStr);

                resultStr = XmlUtil.GetElementText(signItem, "width");
                if (!String.IsNullOrEmpty(resultStr))
                {
                    signListItem.width = Convert.ToSingle(resultStr);
                }

                resultStr = XmlUtil.GetElementText(signItem, "height");
                if (!String.IsNullOrEmpty(resultStr))
                {
                    signListItem.height = Convert.ToSingle(resultStr);
                }

                resultStr = XmlUtil.GetElementText(signItem, "sealData");
                if (String.IsNullOrEmpty(resultStr))
                {
                    if (null == this.sealData)
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                    }
                    else
                    {
                        signListItem.sealData = this.sealData;
                        signListItem.sealOpacity = sealOpacity;
                        // Both width and height must be greater than 1 to switch to the explicit
                        // size. For example, width 120 with height 0 still uses the scaled picture
                        // size.
                        if (signListItem.width > 1f && signListItem.height > 1f)
                        {
                            signListItem.isSealScale = false;
                        }
                    }
                }
                else
                {
                    // The item has its own seal, loaded the same way as the request-level seal but
                    // with the item's waterMark element. A failed load raises TG_READ_SEAL_ERR.
                    XmlElement waterMark = XmlUtil.GetElement(signItem, "waterMark");
                    signListItem.sealData = new SESeal();
                    if (!isGuoBanSeal)
                    {
                        isGaoTongSeal = signListItem.sealData.LoadByXML(resultStr, waterMark);
                    }
                    if (!isGaoTongSeal || isGuoBanSeal)
                    {
                        if (isSm2)
                        {
                            isGuoBanSeal = true;
                        }
                        byte[] bty = Convert.FromBase64String(resultStr);
                        isGaoTongSeal = signListItem.sealData.LoadByAsn1(bty);
                    }

                    if (!isGaoTongSeal)
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                    }
                    if (signListItem.width > 1f && signListItem.height > 1f)
                    {
                        signListItem.isSealScale = false;
                    }

                    resultStr = XmlUtil.GetElementText(signItem, "sealOpacity");
                    if (!String.IsNullOrEmpty(resultStr))
                    {
                        signListItem.sealOpacity = Convert.ToInt32(resultStr);
                    }

                    Image img = GetSealImage(signListItem);
                    if (null == img)
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_SEAL_PIC_ERR);
                    }
                }
                signList.Add(signListItem);
            }

            // isRealSign is read from the XML only when there is exactly one item. Any other
            // count, including zero, sets it to true.
            if (signList.Count == 1)
            {
                resultStr = XmlUtil.GetElementText(root, "isRealSign");
                if (!String.IsNullOrEmpty(resultStr))
                {
                    isRealSign = Convert.ToBoolean(Convert.ToInt32(resultStr));
                }
            }
            else
            {
                isRealSign = true;
            }

            resultStr = XmlUtil.GetElementText(root, "signDate");
            if (!String.IsNullOrEmpty(resultStr))
            {
                // The converted value is not used. signDate keeps the text exactly as it was
                // given.
                Convert.ToDateTime(resultStr); //尝试转换成DateTime类型 防止汉字等特殊字符引发的异常
                signDate = resultStr;
            }

            signatureInfo = xmlInfo;

            // PDF PKCS#7 mode is turned off for certificate type 2 or for isGuoBanSeal, including
            // when SM2 set isGuoBanSeal during seal loading.
            if (SIGN_PARAM_MOBILE_TYPE == sigCertType || isGuoBanSeal)
            {
                isPDFP7 = false;
            }
        }

        /// <summary>
        /// Builds a Signature root holding the header nodes and one signList node per item. The
        /// index written is the item's position in signList. The certificate serial is written as
        /// upper-case hex, so a serial of 255 becomes "FF". providerName, CAType and isTopLeft are
        /// written only when providerName is non-empty. ignoreCase, width and height are not
        /// written.
        /// </summary>
        public string ToXMLString()
        {
            string xmlStr = "";
            xmlStr += XmlUtil.GenNodeStr("signVer", signVer);
            xmlStr += XmlUtil.GenNodeStr("isCloud", isCloud);
            xmlStr += XmlUtil.GenNodeStr("sid", sid);
            xmlStr += XmlUtil.GenNodeStr("signDate", signDate);
            if (null != x509Cert)
            {
                xmlStr += XmlUtil.GenNodeStr("certSN", x509Cert.SerialNumber.ToString(16).ToUpper());
                xmlStr += XmlUtil.GenNodeStr("certB64", certB64);
            }
            xmlStr += XmlUtil.GenNodeStr("signatureAlgorithm", sigAlgOid);

            if (!String.IsNullOrEmpty(providerName))
            {
                xmlStr += XmlUtil.GenNodeStr("providerName", providerName);
                xmlStr += XmlUtil.GenNodeStr("CAType", CAType);
                xmlStr += XmlUtil.GenNodeStr("isTopLeft", isTopLeft);
            }

            for (int i = 0; i < signList.Count; i++)
            {
                string signListItemStr = "";
                TGSignListData signListItem = signList[i];
                // For a _qifeng_page item whose picB64 is set, the seal picture data is
                // overwritten before the seal is written out. Items without their own seal share
                // the request-level SESeal, so this change reaches them as well.
                if (signListItem.signType == SignTypeEnum._qifeng_page && !String.IsNullOrEmpty(signListItem.picB64))
                {
                    signListItem.sealData.SealInfo.Picture.Data = signListItem.picB64;
                }
                signListItemStr += XmlUtil.GenNodeStr("index", i);
                signListItemStr += XmlUtil.GenNodeStr("signType", (int)signListItem.signType);
                if (SignTypeEnum._keyword_page == signListItem.signType)
                {
                    signListItemStr += XmlUtil.GenNodeStr("keyWord", signListItem.keyWord);
                }
                signListItemStr += XmlUtil.GenNodeStr("posPage", signListItem.posPage);
                signListItemStr += XmlUtil.GenNodeStr("posX", signListItem.posX);
                signListItemStr += XmlUtil.GenNodeStr("posY", signListItem.posY);
                signListItemStr += XmlUtil.GenNodeStr("sealOpacity", signListItem.sealOpacity);
                signListItemStr += XmlUtil.GenNodeStr("seal", signListItem.sealData.GetXMLStr(true), false);
                xmlStr += XmlUtil.GenNodeStr("signList", signListItemStr, false);
            }

            string retStr = XmlUtil.GenNodeStr("Signature", xmlStr, false);
            return retStr;
        }

        /// <summary>
        /// Asks ImageUtil for a single image and returns the first one, or null when the list is
        /// null.
        /// </summary>
        public Image GetSealImage(TGSignListData signListItem)
        {
            List<Image> imageList = ImageUtil.GetImage(signListItem.sealData.SealInfo.Picture.Data, signListItem.sealOpacity, signListItem.sealData.SealInfo.Picture.WaterMark, 1, ref signListItem.picB64);
            if (imageList != null)
            {
                return imageList[0];
            }
            return null;
        }

        /// <summary>
        /// Passes sealCount to ImageUtil.GetImage and returns whatever list it gives back.
        /// </summary>
        public List<Image> GetSealImage(int sealCount, TGSignListData signListItem)
        {
            return ImageUtil.GetImage(signListItem.sealData.SealInfo.Picture.Data, signListItem.sealOpacity, signListItem.sealData.SealInfo.Picture.WaterMark, sealCount, ref signListItem.picB64);
        }

        /// <summary>
        /// Grows the rectangle by 2 units on every side. For example, (10, 20, 110, 100) becomes
        /// (8, 18, 112, 102).
        /// </summary>
        private Rectangle FixSealArea(Rectangle rc)
        {
            Rectangle newRc = new Rectangle(rc.Left - 2, rc.Bottom - 2, rc.Right + 2, rc.Top + 2);
            return newRc;
        }

        /// <summary>
        /// Shifts a rectangle by the crop box origin only when a reader is given and
        /// TGConfig.IsCovertSealArea is 1. With rotation 0, a crop box at left 10 and bottom 20
        /// moves (100, 100, 200, 200) to (110, 120, 210, 220). isToView reverses the shift, giving
        /// (90, 80, 190, 180). Rotations other than 90, 180 and 270 keep the rotation-0 offsets.
        /// Errors are logged and the input is returned unchanged.
        /// </summary>
        public static Rectangle CovertSealArea(PdfReader reader, int pageNum, Rectangle rc, bool isToView = false)
        {
            try
            {
                if (reader != null && 1 == TGConfig.IsCovertSealArea)
                {
                    Rectangle cropBox = reader.GetCropBox(pageNum);
                    float offsetX = cropBox.Left;
                    float offsetY = cropBox.Bottom;

                    int rotation = reader.GetPageRotation(pageNum);
                    switch (rotation)
                    {
                        case 0:
                            break;
                        case 90:
                            offsetX = cropBox.Bottom;
                            offsetY = 0;
                            break;
                        case 180:
                            offsetX = 0;
                            offsetY = 0;
                            break;
                        case 270:
                            offsetX = 0;
                            offsetY = cropBox.Left;
                            break;
                        default:
                            break;
                    }

                    if (isToView)
                    {
                        offsetX = -offsetX;
                        offsetY = -offsetY;
                    }

                    Rectangle newRc = new Rectangle(rc.Left + offsetX, rc.Bottom + offsetY, rc.Right + offsetX, rc.Top + offsetY);
                    return newRc;
                }
            }
            catch (Exception e)
            {
                tgLog.logWrite(e);
            }

            return rc;
        }

        /// <summary>
        /// Size is the picture times sealScale, or the item's width and height when isSealScale is
        /// false. A pageHeight above 1 measures posY from the top of the page. posType 2 treats the
        /// point as the top-left corner; any other posType centres the seal on it. Example: a 100 x
        /// 100 picture gives 78 x 78. At (200, 300) with posType 1 that is (161, 261, 239, 339),
        /// and FixSealArea makes it (159, 259, 241, 341).
        /// </summary>
        public Rectangle GetSealArea(TGSignListData signListItem, float offsetX = 0, float offsetY = 0, float pageHeight = 0)
        {
            Rectangle rc = null;
            float sealWidth = signListItem.sealData.SealInfo.Picture.Width;
            float sealHeight = signListItem.sealData.SealInfo.Picture.Height;
            if (signListItem.isSealScale)
            {
                sealWidth = signListItem.sealData.SealInfo.Picture.Width * sealScale;
                sealHeight = signListItem.sealData.SealInfo.Picture.Height * sealScale;
            }
            else
            {
                sealWidth = signListItem.width;
                sealHeight = signListItem.height;
            }

            float posX = signListItem.posX;
            float posY = signListItem.posY;
            if (pageHeight > 1f)
            {
                posY = pageHeight - signListItem.posY;
            }

            if (signListItem.posType == 2)
            {
                rc = new Rectangle(posX + offsetX, posY + offsetY - sealHeight,
                    posX + offsetX + sealWidth, posY + offsetY);
            }
            else
            {
                rc = new Rectangle(posX + offsetX - sealWidth / 2, posY + offsetY - sealHeight / 2,
                    posX + offsetX + sealWidth / 2, posY + offsetY + sealHeight / 2);
            }
            rc = FixSealArea(rc);
            return rc;
        }

        /// <summary>
        /// Each of the sealNum pieces gets 1/sealNum of the width. posX is measured leftward from
        /// the crop box's right edge, and posY is the vertical centre. Example: a 100-wide scaled
        /// picture in 4 pieces is 19.5 wide. With cropBox.Right 595 and posX 0, the piece spans
        /// 575.5 to 595 before the 2-unit margin is added.
        /// </summary>
        public Rectangle GetSealArea(PdfReader reader, int pageNum, int sealNum, TGSignListData signListItem)
        {
            Rectangle rc = null;
            float sealWidth = signListItem.sealData.SealInfo.Picture.Width / sealNum;
            float sealHeight = signListItem.sealData.SealInfo.Picture.Height;
            if (signListItem.isSealScale)
            {
                sealWidth = signListItem.sealData.SealInfo.Picture.Width * sealScale / sealNum;
                sealHeight = signListItem.sealData.SealInfo.Picture.Height * sealScale;
            }
            else
            {
                sealWidth = signListItem.width / sealNum;
                sealHeight = signListItem.height;
            }
            Rectangle cropBox = reader.GetCropBox(pageNum);
            // For pages rotated by 90 or 270 degrees, cropBox.Top is used as the edge instead of
            // cropBox.Right.
            if (reader.GetPageRotation(pageNum) % 180 != 0) {  
                rc = new Rectangle(cropBox.Top - sealWidth - signListItem.posX, signListItem.posY - sealHeight / 2,
                    cropBox.Top - signListItem.posX, signListItem.posY + sealHeight / 2);
            }
            else
            {
                rc = new Rectangle(cropBox.Right - sealWidth - signListItem.posX, signListItem.posY - sealHeight / 2,
                    cropBox.Right - signListItem.posX, signListItem.posY + sealHeight / 2);
            }
            rc = FixSealArea(rc);
            return rc;
        }

        /// <summary>
        /// With no keyword, posPage must already hold "page,x,y|..." entries. Otherwise the PDF is
        /// searched. No positions at all raises TG_CAN_NOT_FIND_KEYWORD. Each position goes to
        /// GetSealArea as an offset, so the item's posX and posY are added to it. No pageHeight is
        /// passed, so Y is not flipped.
        /// </summary>
        public List<AcroFields.FieldPosition> GetSealFieldPos(PdfReader reader, TGSignListData signListItem)
        {
            List<AcroFields.FieldPosition> rcList = new List<AcroFields.FieldPosition>();

            List<PdfHelper.KeywordPosition> keywordList = new List<PdfHelper.KeywordPosition>();

            if (String.IsNullOrEmpty(signListItem.keyWord))
            {
                keywordList = PdfHelper.ConvertKeywordPos(signListItem.posPage);
            }
            else
            {
                string keyPos = PdfHelper.SearchKeyword(reader, signListItem.keyWord, signListItem.ignoreCase);
                if (!string.IsNullOrEmpty(keyPos))
                {
                    keywordList = PdfHelper.ConvertKeywordPos(keyPos);
                }
            }

            if (keywordList.Count == 0)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_CAN_NOT_FIND_KEYWORD);
            }

            foreach (PdfHelper.KeywordPosition item in keywordList)
            {
                AcroFields.FieldPosition pos = new AcroFields.FieldPosition();
                pos.page = item.pageNum;
                pos.position = GetSealArea(signListItem, item.posX, item.posY);
                rcList.Add(pos);
            }

            return rcList;
        }

        /// <summary>
        /// "0" selects every page. Otherwise the comma-separated items are single pages or "a-b"
        /// ranges. Example with 5 pages and "4-7,2,2": 4 and 5 are added, 6 ends that range, 2 is
        /// added, and the second 2 is skipped, giving [2, 4, 5]. With nCheckSignArea 1, the page
        /// past the end and the repeat each raise TG_SIGN_PAGEINF_ERR instead.
        /// </summary>
        public static int[] GetPageNums(int totalPageNum, string pages, int nCheckSignArea = 0)
        {
            int[] pageNums = null;
            if (pages.Trim().CompareTo("0") == 0)
            {
                pageNums = new int[totalPageNum];
                for (int i = 0; i < totalPageNum; i++)
                {
                    pageNums[i] = i + 1;//数组从0位置开始
                }
            }
            else
            {
                List<int> pageList = new List<int>();
                string[] pageArr = pages.Split(',');
                foreach (String pageItem in pageArr)
                {
                    string[] pageMin_Max = pageItem.Split('-');
                    int pageMin = int.Parse(pageMin_Max[0]);
                    // A single number such as "3" gives a minimum and maximum of 3. A reversed
                    // range such as "5-3" adds nothing.
                    int pageMax = int.Parse(pageMin_Max[pageMin_Max.Length - 1]);
                    for (int i = pageMin; i <= pageMax; i++)
                    {
                        if (i > totalPageNum)
                        {
                            if (1 == nCheckSignArea)
                            {
                                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_PAGEINF_ERR);
                            }
                            // Stops only the current range, because every later page in it is also
                            // past the end.
                            break;
                        }
                        if (!pageList.Contains(i))
                        {
                            pageList.Add(i);
                        }
                        else if (1 == nCheckSignArea)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_PAGEINF_ERR);
                        }
                    }
                }

                pageList.Sort();

                pageNums = pageList.ToArray();
            }
            return pageNums;
        }
    }
}
