/*
 * Implements a COM component (it implements IObjectSafety) that opens PDFs from a path or base64
 * text, reports and verifies the signatures in them, and also removes signatures, converts
 * documents, adds watermarks, edits bookmarks and changes passwords. A signing session starts with
 * LoadPDF, which caches a PDFSignCtrl under an integer key. SetSignatureInfo, GetFileContentHash,
 * AddSignData, SavePDFFile and ClosePDFFile look that key up and delegate to it, and
 * SetSignatureInfo also passes on the time-stamp client set earlier by SetTimeStamp. Signature
 * reporting walks the AcroForm fields, resolves multi-seal child fields back to their parent
 * signature field by name suffixes, and caches each TGSignInfo in a per-call dictionary so a
 * parent is built once. Most public methods catch every exception, map it through TGErrorMsg and
 * return a code or an XML string carrying it instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.X509;
using System.IO;
using iTextSharp.text;
using Org.BouncyCastle.Cms;
using CaltaLio.seal;

using Org.BouncyCastle.X509.Store;
using iTextSharp.text.pdf.security;
using Charset = System.Text.Encoding;
using System.Xml;

namespace CaltaLio
{

    public partial class TGPDFSign : PDFSignInterface, IObjectSafety
    {
        //索引起始值
        private const int m_MinIndex = 100000;
        /// <summary>
        /// Keys handed out by CachePDFSignCtrl start just above m_MinIndex, and once the counter
        /// passes this bound it wraps back to m_MinIndex. Key 0 is never issued, so ClosePDFFile
        /// can use 0 to mean every open document.
        /// </summary>
        private const int m_MaxIndex = 1000000;
        /// <summary>
        /// Strictest DeleteSignature level: the signature must cover the whole document, must
        /// verify, and its certificate must pass CertHelper.CheckCertOwner.
        /// </summary>
        private const int DEL_SIGNATURE_LEVEL_0 = 0;
        /// <summary>
        /// Level 1 still requires the covering check and a passing verification, but skips the
        /// certificate owner check.
        /// </summary>
        private const int DEL_SIGNATURE_LEVEL_1 = 1;
        //删除时允许验签失败，自己写启动程序给vc调用
        private const int DEL_SIGNATURE_LEVEL_2 = 2;
        //允许删除任一签名，但是必须在当前pdf文件下
        private const int DEL_SIGNATURE_LEVEL_3 = 3;
        /// <summary>
        /// Values of GetPdfReader's fileType argument: 0 means filePath is a file path or URL, 1
        /// means it holds the whole PDF as base64; any other value is rejected as TG_INVALID_VALUE.
        /// </summary>
        public static readonly int TG_FILE_TYPE_PATH = 0;
        public static readonly int TG_FILE_TYPE_BASE64 = 1;
        /// <summary>
        /// Values of ConvertToPDF's nType. 0 asks GetConvFileTypeBySuffix to pick one of the others
        /// from the source extension, and 5 is the branch that takes an existing PDF and passes it
        /// to the gray conversion.
        /// </summary>
        public const int CONV_DOC_TYPE_SUFFIX = 0;
        public const int CONV_DOC_TYPE_WORD = 1;
        public const int CONV_DOC_TYPE_WPS = 2;
        public const int CONV_DOC_TYPE_TIF = 3;
        public const int CONV_DOC_TYPE_PIC = 4;
        public const int CONV_DOC_TYPE_TOGRAY = 5;
        public const int CONV_DOC_TYPE_EXCEL = 6;
        public const int CONV_DOC_TYPE_PPT = 7;
        /// <summary>
        /// Cover-check mode that GetSignInfo uses to decide whether a signature covers the whole
        /// document. It is read once, from configuration key VerifyType with default 2, when the
        /// class is first used, and is cast straight to the enum.
        /// </summary>
        private static AcroFields.SignatureCovertCheckType VerifyType = (AcroFields.SignatureCovertCheckType)TGConfig.GetConfigByKey("VerifyType", 2);
        //时间戳服务器
        private ITSAClient m_TsaClient = null;
        /// <summary>
        /// Set together with m_TsaClient by SetTimeStamp and passed with it to each
        /// PDFSignCtrl.SetSignatureInfo call.
        /// </summary>
        private bool m_isTsaForce = false;
        //是否集中式gettngPDFSignInfo  因为gettngPDFSignInfo中使用了geetPdfPkcs7 这个是不获得集中式图片的，本可以不设置的，但是log中有些错误输出导致了被调用 所以加上这个作为标识
        private static bool ZJSTGetPDFSignInfoFlag = false;
        /// <summary>
        /// Created lazily by CreatePDFInit and then reused; CreatePDFUpdate and CreatePDFFinish
        /// report TG_INTERFACENOTINIT while it is still null.
        /// </summary>
        private TGCreatePDF m_CreatePDF = null;
        /// <summary>
        /// Last key issued by CachePDFSignCtrl. It is incremented before use, so the first document
        /// loaded gets 100001.
        /// </summary>
        private int m_PDFSignIndex = m_MinIndex;
        /// <summary>
        /// Open signing sessions by key. CachePDFSignCtrl adds entries; LoadPDF (when the same path
        /// is reloaded) and ClosePDFFile call Close on an entry and then remove it.
        /// </summary>
        private Dictionary<int, PDFSignCtrl> m_PDFSignCtrl = new Dictionary<int, PDFSignCtrl>();
        #region//GetInterfaceSafetyOptions,SetInterfaceSafetyOptions  实现IObjectSafety接口 
        //GetInterfaceSafetyOptions这个方法用来告诉vb企图创建的service支持哪种方式初始化
        //具体参数可参见iObjectSafetyDemo

        //控件可读写、删除本地文件，不声明对不受信任的调用者和数据安全
        public void GetInterfaceSafetyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            // Reports zero for both masks, so a host that asks which safety options exist learns
            // that none are supported.
            pdwSupportedOptions = 0;
            pdwEnabledOptions = 0;
        }

        //不支持任何安全选项，要求启用时返回E_FAIL
        public void SetInterfaceSafetyOptions(int riid, int pdwSupportedOptions, int pdwEnabledOptions)
        {
            // The option mask and the requested enabled bits are ANDed. A call that enables
            // nothing, e.g. 0 and 0, returns normally, while any overlap, e.g. 1 and 1, fails.
            if (0 != (pdwSupportedOptions & pdwEnabledOptions))
            {
                throw new System.Runtime.InteropServices.COMException("", unchecked((int)0x80004005));
            }
        }

        #endregion

        /// <summary>
        /// Content-stream listener that ignores text and collects every image drawn. Images and
        /// Masks stay parallel: Masks[i] is the soft mask of Images[i], or null when it has none.
        /// GetSignPic uses the first pair to rebuild a seal picture from a signature appearance.
        /// </summary>
        public class ExtImageRenderListener : iTextSharp.text.pdf.parser.IRenderListener
        {
            #region
            public List<System.Drawing.Image> Images = new List<System.Drawing.Image>();
            public List<System.Drawing.Image> Masks = new List<System.Drawing.Image>();
            public void BeginTextBlock()
            {
            }

            public void EndTextBlock()
            {
            }

            public void RenderText(iTextSharp.text.pdf.parser.TextRenderInfo renderInfo)
            {

            }

            public void RenderImage(iTextSharp.text.pdf.parser.ImageRenderInfo renderInfo)
            {
                // GetImage can give null for an image it cannot read. Such an image is only
                // written to the console and added to neither list, which keeps the two lists the
                // same length.
                iTextSharp.text.pdf.parser.PdfImageObject image = renderInfo.GetImage();
                if (image == null)
                {
                    System.Console.WriteLine("Image {0} could not be read.", renderInfo.GetRef().Number);
                    return;
                }
                Images.Add(image.GetDrawingImage());

                // The soft mask, when present, is a separate stream referenced from the image
                // dictionary under /SMask, and it is decoded into its own drawing image.
                PRStream mask = (PRStream)image.GetDictionary().GetAsStream(PdfName.SMASK);
                if (null != mask)
                {
                    iTextSharp.text.pdf.parser.PdfImageObject maskImg = new iTextSharp.text.pdf.parser.PdfImageObject(mask);
                    Masks.Add(maskImg.GetDrawingImage());
                }
                else
                {
                    // The null placeholder keeps the mask index aligned with the image index.
                    Masks.Add(null);
                }
            }
            #endregion
        }

        /// <summary>
        /// Returns null for a null or empty string and the UTF-8 bytes otherwise. GetPdfReader
        /// relies on this: an empty password counts as no password and never triggers its
        /// no-password retry.
        /// </summary>
        private static byte[] StringToByte(string str)
        {
            byte[] dataList = null;
            if (!string.IsNullOrEmpty(str))
            {
                dataList = System.Text.Encoding.UTF8.GetBytes(str);
            }
            return dataList;
        }
        //通过某种方式生成pdf的读取器
        //filePath 根据文件类型的值代表不同的东西 如果文件类型等于0 它就表示一个文件路径 如果等于一 则是一个存储base64编码的文件
        // passWord pdf打开的密码
        // fileType 文件的类型 0为文件路径 1 为*字符串
        public static PdfReader GetPdfReader(string filePath, string password, int fileType = 0, bool isUsePswForce = true)
        {
            // Returns an open reader or hands the last recorded error in err to
            // TGErrorMsg.ThrowErrMsg. With isUsePswForce false, a wrong non-empty password falls
            // back to opening without any password. With it true there is no retry, and the
            // document must also grant full permissions, so a file opened with only its user
            // password is refused with TG_PDF_NEED_PASSWORD.
            if (string.IsNullOrEmpty(filePath))
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_PARAM_IS_EMPTY);
            }
            // Null for a null or empty password, so both are handed to PdfReader as no password at
            // all.
            byte[] passWord = StringToByte(password);
            PdfReader reader = null;
            ErrorMsgData err = TGErrorMsg.TG_LOAD_PDF_ERROR;
            if (TG_FILE_TYPE_BASE64 == fileType)
            {
                // Decoded outside the try. Malformed base64 therefore does not become a load error
                // here; it leaves as the FormatException from Convert.FromBase64String.
                byte[] bt = System.Convert.FromBase64String(filePath);
                try
                {
                    reader = new PdfReader(bt, passWord);
                }
                catch (Exception ex)
                {
                    err = TGErrorMsg.GetErrorMsg(ex);
                    //遇到非法密码，自动切换无密码打开
                    reader = null;
                    // The retry runs only when the caller allows it and a non-empty password was
                    // given. If the retry also fails, its error replaces the first one in err.
                    if (!isUsePswForce && null != passWord)
                    {
                        try
                        {
                            reader = new PdfReader(bt);
                        }
                        catch (Exception retryEx)
                        {
                            err = TGErrorMsg.GetErrorMsg(retryEx);
                            reader = null;
                        }
                    }
                }
            }
            else if (TG_FILE_TYPE_PATH == fileType)
            {
                if (!File.Exists(filePath)
                    && !filePath.StartsWith("file:/")
                    && !filePath.StartsWith("http://")
                    && !filePath.StartsWith("https://"))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_FILE_ISNOT_EXISTS);
                }
                try
                {
                    reader = new PdfReader(filePath, passWord);
                }
                catch (Exception ex)
                {
                    err = TGErrorMsg.GetErrorMsg(ex);
                    // In the path branch, a generic unknown-exception code is narrowed to
                    // TG_LOAD_PDF_ERROR. The base64 branch keeps whatever GetErrorMsg produced.
                    if (err.errorCode == TGErrorMsg.TG_UNKONW_EXCEPTION.errorCode)
                    {
                        err = TGErrorMsg.TG_LOAD_PDF_ERROR;
                    }
                    reader = null;
                    //遇到非法密码，自动切换无密码打开
                    if (!isUsePswForce && null != passWord)
                    {
                        try
                        {
                            reader = new PdfReader(filePath);
                        }
                        catch (Exception retryEx)
                        {
                            err = TGErrorMsg.GetErrorMsg(retryEx);
                            reader = null;
                        }
                    }
                }
            }else{
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
            }

            // err starts as TG_LOAD_PDF_ERROR and is overwritten by each caught failure, so the
            // code reported for a null reader is the most recent one.
            if (null == reader)
            {
                TGErrorMsg.ThrowErrMsg(err);
            }
            else if (isUsePswForce)//必须使用密码打开文档，某些PDF可以无密码打开
            {
                // IsOpenedWithFullPermissions is true for an unencrypted file or one opened with
                // its owner password. Anything less is refused here, even though the reader itself
                // was created.
                if (!reader.IsOpenedWithFullPermissions)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_PDF_NEED_PASSWORD);
                }
            }

            return reader;
        }
        //从域的名字里面判断是否包含了多印章,如果搜索结果包含没有找不到名字则为空
        private string GetRealSignName(AcroFields af, string name, ref int qfIndex, bool isGetAllSign)
        {
            // Maps a field name to the signature field it belongs to, sets qfIndex from a _QF_
            // suffix, and returns an empty string for no match. Example: with signatures A and
            // A_RMUL_1, name A_RMUL_1_QF_3 gives A_RMUL_1 and qfIndex 2. If only A is a signature,
            // the _RMUL_ part is cut as well, giving A. A name without _QF_ starts from an empty
            // string, so only the relaxed branch can match it.
            string realSignName = "";
            try
            {
                System.Collections.Generic.List<string> signNames = af.GetSignatureNames();
                if (name.Contains("_QF_"))
                {
                    int pos = name.IndexOf("_QF_");
                    realSignName = name.Substring(0, pos);
                    // The suffix is 1-based in the name and stored 0-based, e.g. _QF_1 gives 0.
                    // Non-numeric text after _QF_ makes Convert.ToInt32 throw, and the catch turns
                    // that into an empty result.
                    qfIndex = Convert.ToInt32(name.Substring(pos + "_QF_".Length, name.Length - pos - "_QF_".Length)) - 1;
                }

                if (!signNames.Contains(realSignName))
                {
                    if (realSignName.Contains("_RMUL_"))
                    {
                        int pos = realSignName.IndexOf("_RMUL_");
                        realSignName = realSignName.Substring(0, pos);
                    }
                }

                //如果找不到,且gettngpdfsign这个函数调起的，则放宽条件，来找对应关系
                if (!signNames.Contains(realSignName))
                {
                    // Cleared first, so every failed lookup below ends in an empty result rather
                    // than a half-trimmed name.
                    realSignName = "";
                    // The relaxed matching below runs only for whole-document scans, and only when
                    // configuration does not ask to verify every field.
                    if (isGetAllSign && TGConfig.IsVerifyAll == 0)
                    {
                        //pdfReader 签名域全为XXXX_R，且全在最后面
                        int posR = name.IndexOf("_R_QF_");
                        // Example: X_R_QF_2 is tried as X. Position 0 fails the strict comparison,
                        // so a name that starts with _R_QF_ gives nothing.
                        if (0 < posR)
                        {
                            realSignName = name.Substring(0, posR);
                        }

                        if (!signNames.Contains(realSignName))
                        {
                            realSignName = "";
                            //pdfReader签名域要么是XXXX_R_QF_I，要么XXXX_RMUL_I
                            posR = name.IndexOf("_RMUL_");
                            if (0 < posR)
                            {
                                // For X_RMUL_3 the candidates are X_RMUL_0 and then X. The first
                                // one that is an actual signature name wins; if neither is, the
                                // result is empty.
                                realSignName = name.Substring(0, posR) + "_RMUL_0";
                                if (!signNames.Contains(realSignName))
                                {
                                    realSignName = name.Substring(0, posR);
                                    if (!signNames.Contains(realSignName))
                                    {
                                        realSignName = "";
                                    }
                                }
                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure, such as a bad _QF_ number, gives an empty name, which callers treat
                // as a field with no parent.
                realSignName = "";
                tgLog.logWrite(ex);
            }
            return realSignName;
        }
        /// <summary>
        /// Finds the seal-placement type recorded for this field in a sign list. When no list is
        /// passed, it uses the list of the cached entry for realSignName, or for name itself when
        /// realSignName is empty. The entry chosen is the one whose index equals the _RMUL_ number
        /// in name, or 0 when there is no such suffix. Its type counts only if pageNo is among the
        /// pages its posPage expands to; otherwise, or on any failure, the result is
        /// _unknown_signtype.
        /// </summary>
        private int GetSignType(int pageNo, int totalPageNum, string name, string realSignName, Dictionary<string, TGSignInfo> signInfoDic, List<TGSignListData> signList)
        {
            int signType = (int)SignTypeEnum._unknown_signtype;
            try
            {
                if (null == signList)
                {
                    //如果 realSignName为空 就用name来初始化。 如果realSignName不为空 那就使用realSignName来判断是否包含在signInfoDic中
                    if (string.IsNullOrEmpty(realSignName))
                    {
                        realSignName = name;
                    }
                    if (signInfoDic.ContainsKey(realSignName))
                    {
                        TGSignInfo signInfo = signInfoDic[realSignName];
                        signList = signInfo.SignList;
                    }
                }
                if (null != signList)
                {
                    int qfIndex = 0;
                    // Only the leading digits after _RMUL_ are used: X_RMUL_12_QF_1 gives 12. With
                    // no digit there the string is empty, so Convert.ToInt32 throws and the catch
                    // returns _unknown_signtype.
                    if (name.Contains("_RMUL_"))
                    {
                        string strTmp = "0123456789";
                        int posQF = name.IndexOf("_RMUL_");
                        string strQFIndex = name.Substring(posQF + "_RMUL_".Length);
                        for (int iPos = 0; iPos < strQFIndex.Length; iPos++)
                        {
                            string ch = strQFIndex.Substring(iPos, 1);
                            if (!strTmp.Contains(ch))
                            {
                                strQFIndex = strQFIndex.Substring(0, iPos);
                                break;
                            }
                        }
                        qfIndex = Convert.ToInt32(strQFIndex);
                    }

                    for (Int32 i = 0; i < signList.Count; i++)
                    {
                        TGSignListData signListItem = signList[i];
                        if (signListItem.index == qfIndex)
                        {
                            // posPage is expanded against the document page count. For example, if
                            // it expands to pages 1 and 3, a field on page 2 leaves the type
                            // unknown. Either way the loop stops at the first entry with a
                            // matching index.
                            int[] pageNums = TGSignatureInfo.GetPageNums(totalPageNum, signListItem.posPage);
                            if (-1 == Array.IndexOf(pageNums, pageNo))
                            {
                                break;
                            }

                            signType = (int)signListItem.signType;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                signType = (int)SignTypeEnum._unknown_signtype;
                tgLog.logWrite(ex);
            }
            return signType;
        }

        /// <summary>
        /// Marks signInfo as a multi-seal child and returns true when its RealSignName is set,
        /// differs from name, and is already a key in signInfoDic. This is why GetSignInfoEx builds
        /// and caches the parent before the child.
        /// </summary>
        private bool GetQFSignInfo(AcroFields af, string name, Dictionary<string, TGSignInfo> signInfoDic, ref TGSignInfo signInfo)
        {
            bool isGetQFSignInfo = false;
            string realSignName = signInfo.RealSignName;
            if (!string.IsNullOrEmpty(realSignName))
            {
                if (string.Compare(realSignName, name) != 0)
                {
                    if (signInfoDic.ContainsKey(realSignName))
                    {
                        signInfo.IsMultiSeal = true;
                        isGetQFSignInfo = true;
                    }
                }
            }
            return isGetQFSignInfo;
        }

        /// <summary>
        /// Reads every signList element of the contact-info XML into TGSignListData items and
        /// stores the list on signInfo. A missing index defaults to the element's position, and a
        /// missing signType to _unknown_signtype. If any item fails to parse, SignList becomes null
        /// rather than a partial list.
        /// </summary>
        private void GetSignList(XmlDocument xmlDoc, ref TGSignInfo signInfo)
        {
            List<TGSignListData> signList = null;
            try
            {
                signList = new List<TGSignListData>();
                string elementText = null;
                XmlNodeList xmlSignList = XmlUtil.GetElementList(xmlDoc.DocumentElement, "signList");
                for (Int32 index = 0; index < xmlSignList.Count; index++)
                {
                    XmlElement xmlSignListItem = (XmlElement)xmlSignList.Item(index);
                    TGSignListData signListData = new TGSignListData();
                    elementText = XmlUtil.GetElementText(xmlSignListItem, "index");
                    signListData.index = index;
                    if (!string.IsNullOrEmpty(elementText))
                    {
                        signListData.index = Convert.ToInt32(elementText);
                    }

                    elementText = XmlUtil.GetElementText(xmlSignListItem, "signType");
                    signListData.signType = SignTypeEnum._unknown_signtype;
                    if (!string.IsNullOrEmpty(elementText))
                    {
                        signListData.signType = TGSignatureInfo.ToSignTypeEnum(Convert.ToInt32(elementText));
                    }

                    // Only one of keyWord and posPage is filled per item, so keyword placements
                    // carry no posPage for GetSignType to expand.
                    if (SignTypeEnum._keyword_page == signListData.signType)
                    {
                        elementText = XmlUtil.GetElementText(xmlSignListItem, "keyWord");
                        if (!string.IsNullOrEmpty(elementText))
                        {
                            signListData.keyWord = elementText;
                        }
                    }
                    else
                    {
                        signListData.posPage = XmlUtil.GetElementText(xmlSignListItem, "posPage");
                    }

                    signList.Add(signListData);
                }
            }
            catch (Exception ex)
            {
                signList = null;
                tgLog.logWrite(ex);
            }
            signInfo.SignList = signList;
        }

        /// <summary>
        /// Decodes the signature dictionary's /ContactInfo, which holds base64 of UTF-8 XML with a
        /// Signature root. It fills seal type, name, picture, cloud flag and legacy-SM2 flag on
        /// signInfo, then reads the sign list. It logs and returns false on any failure, including
        /// a missing ContactInfo or seal node; fields already set before the failure stay set.
        /// </summary>
        private bool GetContactInfo(AcroFields af, ref TGSignInfo signInfo)
        {
            bool isGetContanctInfo = true;
            try
            {
                string name = signInfo.Name;
                PdfDictionary sigDic = af.GetSignatureDictionary(name);
                PdfString objContractInfo = sigDic.GetAsString(PdfName.CONTACTINFO);
                if (null == objContractInfo)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_HAVE_NO_CONTACTINFO);
                }
                string strContantInfo = objContractInfo.ToUnicodeString();
                byte[] arrContentInfo = Convert.FromBase64String(strContantInfo);
                strContantInfo = Charset.UTF8.GetString(arrContentInfo);
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, DTDs or entities that point outside the string are not fetched
                // while loading.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(strContantInfo);
                string sealXmlString = XmlUtil.GetSingleNodeText(xmlDoc, "/Signature/seal");
                if (string.IsNullOrEmpty(sealXmlString))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_CONTACTINFO_NOT_SUPPORT);
                }

                SESeal sesObj = new SESeal();
                if (!sesObj.LoadByXML(sealXmlString, null))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_READ_SEAL_ERR);
                }
                string sealType = sesObj.SealInfo.Property.Type;
                string sealName = sesObj.SealInfo.Property.Name;
                string signverString = XmlUtil.GetSingleNodeText(xmlDoc, "/Signature/signVer");
                // A legacy SM2 signature is recognised by an _SM2 field name together with a
                // missing signVer node. GetSignInfo then skips the cryptographic verification
                // block for it.
                bool isOldSM2Sign = name.Contains("_SM2") && (signverString == null);

                int isCloud = Convert.ToInt32(XmlUtil.GetSingleNodeText(xmlDoc, "/Signature/isCloud"));
                //获得印章属性 begin
                string[] picB64List = sesObj.SealInfo.Picture.PicDataB64List();
                int qfIndex = signInfo.QfIndex;
                // qfIndex wraps over the available pictures: with 3 pictures, index 4 selects
                // picture 1. An empty picture list makes the modulo divide by zero, which ends in
                // the catch with false.
                if (picB64List.Length <= qfIndex)
                {
                    qfIndex = qfIndex % picB64List.Length;
                }
                signInfo.IsCloud = isCloud;
                signInfo.SealType = Convert.ToInt32(sealType);
                signInfo.SealName = sealName;
                signInfo.SealDataB64 = picB64List[qfIndex];
                signInfo.SealDataType = TGSignInfo.TG_SEAL_DATA_TYPE_PNG;
                signInfo.IsOldSM2Sign = isOldSM2Sign;
                //获得印章属性 end
                GetSignList(xmlDoc, ref signInfo);
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
                isGetContanctInfo = false;
            }
            return isGetContanctInfo;
        }
        //获取当前印章的参数
        private TGSignInfo GetSignInfo(AcroFields af, string name, int xrefId, int iOnline, ref Dictionary<string, TGSignInfo> signInfoDic, string realSignName, bool isGetAllSign, PdfReader pdfReader)
        {
            // Builds one TGSignInfo for field name. Outside centralized mode it first records the
            // page, the clipped rectangle and the placement type. Unless the field is a multi-seal
            // child in a whole-document scan, it verifies the signature with iText and fills
            // certificate, time-stamp, seal and verification data. A field without a verifiable
            // signature is kept only when it is a child of a cached parent. Exceptions are caught:
            // QR-code fields give null, and other fields keep their partial info with ExceptionMsg
            // set.
            TGSignInfo signInfo = null;
            try
            {
                signInfo = new TGSignInfo();
                signInfo.XrefId = xrefId;
                signInfo.Name = name;
                // In centralized mode (GetPDFSignInfo called with -1), position and type are not
                // read here.
                if (!ZJSTGetPDFSignInfoFlag)
                {
                    IList<AcroFields.FieldPosition> ilist = af.GetFieldPositions(name);
                    // Only the first widget of the field is used, so a field with several widgets
                    // reports the page and rectangle of the first one.
                    signInfo.PageNo = ilist[0].page;
                    //坐标点可能会越界,进行越界检查
                    ilist[0].position = TGSignatureInfo.CovertSealArea(pdfReader, ilist[0].page, ilist[0].position, true);
                    signInfo.PosX = ilist[0].position.Left;
                    signInfo.PosY = ilist[0].position.Bottom;
                    // Width and height come from the clipped rectangle: Left 100, Right 250,
                    // Bottom 50 and Top 110 give PosW 150 and PosH 60.
                    signInfo.PosW = ilist[0].position.Right - ilist[0].position.Left;
                    signInfo.PosH = ilist[0].position.Top - ilist[0].position.Bottom;
                    signInfo.SignType = GetSignType(signInfo.PageNo, pdfReader.NumberOfPages, name, realSignName, signInfoDic, null);
                }
                //当签名域数量巨大并且前面已经找到realSignName的时候，后续的就不用校验合法性了
                PdfPKCS7 pk = null;
                // Verification is skipped only in a whole-document scan where a parent name was
                // already resolved and IsVerifyAll is 0. pk then stays null and the field is
                // handled as a multi-seal child below.
                if (!isGetAllSign || string.IsNullOrEmpty(realSignName) || TGConfig.IsVerifyAll != 0)
                {
                    pk = af.VerifySignature(name);
                }
                //如果无法找到非法签名，认为printText/include/record/relatedFiellds可能是多印章
                if (null == pk)
                {
                    // RealSignName must be set before GetQFSignInfo, which reads it from signInfo
                    // to decide whether the field is a child of a cached parent.
                    signInfo.RealSignName = realSignName;
                    GetQFSignInfo(af, name, signInfoDic, ref signInfo);
                }

                if (pk != null)
                {
                    // IsCovertWholeDoc stays false unless the cover check passes in the configured
                    // VerifyType mode. It is one of the three conditions for Verify below.
                    if (af.SignatureCoversWholeDocumentEx(name, VerifyType))
                    {
                        signInfo.IsCovertWholeDoc = true;
                    }
                    X509Certificate cert = pk.SigningCertificate;
                    signInfo.CertCN = CertHelper.GetCertInfo(cert, CertHelper.SGD_GET_CERT_SUBJECT_CN);
                    signInfo.CertSN = CertHelper.GetCertInfo(cert, CertHelper.SGD_GET_CERT_SERIAL);
                    signInfo.CertB64 = Convert.ToBase64String(cert.GetEncoded());
                    signInfo.SignDate = pk.SignDate.ToString();
                    // SignId holds the text of the signature's Reason entry.
                    signInfo.SignId = pk.Reason;
                    DateTime timeStampDate = pk.TimeStampDate;
                    if (pk.TimeStampToken != null)
                    {
                        TGSignInfo.TGTimeStampInfo timeStampInfo = null;
                        try
                        {
                            timeStampInfo = new TGSignInfo.TGTimeStampInfo();
                            timeStampInfo.SignTime = timeStampDate.ToString(TGUtils.DataTimeFormart);
                            SignerID signerId = pk.TimeStampToken.SignerID;
                            // The time-stamp token carries its certificates in a collection. The
                            // one whose issuer and serial number match the token's SignerID is
                            // taken as the TSA certificate, and CertB64 stays unset if none
                            // matches.
                            IX509Store x509s = pk.TimeStampToken.GetCertificates("COLLECTION");
                            foreach (X509Certificate tmp in x509s.GetMatches(null))
                            {
                                X509CertStoreSelector selector = signerId;
                                if (selector.Issuer.Equivalent(tmp.IssuerDN)
                                    && selector.SerialNumber.Equals(tmp.SerialNumber))
                                {
                                    timeStampInfo.CertB64 = Convert.ToBase64String(tmp.GetEncoded());
                                    break;
                                }
                            }
                            // IsRefDoc records whether the token's message imprint matches this
                            // signature. Any failure while reading the token discards the whole
                            // time-stamp record instead of keeping part of it.
                            timeStampInfo.IsRefDoc = pk.VerifyTimestampImprint();
                        }
                        catch (Exception ex)
                        {
                            timeStampInfo = null;
                            tgLog.logWrite(ex);
                        }
                        if (null != timeStampInfo)
                        {
                            signInfo.TimeStamp = timeStampInfo;
                        }
                    }
                    // Seal properties and the sign list come from ContactInfo. Its failures are
                    // logged and ignored, and those fields are left unset.
                    GetContactInfo(af, ref signInfo);
                    // The placement type is retried with the list just read when the first
                    // attempt, made before ContactInfo was parsed, found nothing.
                    if (signInfo.SignType == (int)SignTypeEnum._unknown_signtype
                        && null != signInfo.SignList)
                    {
                        signInfo.SignType = GetSignType(signInfo.PageNo, pdfReader.NumberOfPages, name, realSignName, signInfoDic, signInfo.SignList);
                    }

                    int iSESVerifyRes = 0;
                    //老版的控件进行sm2和sm3的验证不对，先暂时跳过
                    if (pk != null && !signInfo.IsOldSM2Sign)
                    {
                        // pk.Verify checks the CMS signature itself. Legacy SM2 signatures skip
                        // this whole block.
                        signInfo.IsSignatureVerify = pk.Verify();
                        //将验证结果转为结构体进行处理 改接口是公司自定义的 保存有源文件的摘要和 体的密码信息
                        PdfPKCS7.TG_VerfiyResult verifyRes = pk.GetTGVerifyResult();
                        string strTmp = TGVerify.GetXMLString(verifyRes);
                        // For SES-format signatures, the digest and signed value from
                        // GetTGVerifyResult are checked again by TGVerify, online or offline as
                        // iOnline says. A non-zero result makes Verify 0 whatever the iText
                        // outcome was.
                        if (verifyRes.isSES_Signature)
                        {
                            string strGMSES_Signature = "";
                            iSESVerifyRes = TGVerify.VerifySES_Signature(verifyRes.srcDigest, verifyRes.signedValue, iOnline, ref strGMSES_Signature);
                            signInfo.GmSES_Signature = strGMSES_Signature;

                            //忽略验证微软摘要失败
                            if (iSESVerifyRes == 0)
                            {
                                // When the SES check returns 0 and the hash algorithm name is
                                // SM3_SheMi, a failed iText verification is overridden to true.
                                if (pk.GetHashAlgorithm().CompareTo("SM3_SheMi") == 0)
                                {
                                    signInfo.IsSignatureVerify = true;
                                }
                            }

                        }
                    }

                    // Verify is 1 only when all three conditions hold; for example, a valid
                    // signature that fails the cover check gives 0. iSESVerifyRes stays 0 when no
                    // SES check ran.
                    bool isVerify = signInfo.IsSignatureVerify && signInfo.IsCovertWholeDoc && 0 == iSESVerifyRes;
                    signInfo.Verify = isVerify ? 1 : 0;
                }
                else
                {
                    //如果是多印章的父域，返回Null让子域继续搜索
                    if (!signInfo.IsMultiSeal)
                    {
                        // signInfo is cleared before the error, so the catch below finds null and
                        // records no message, and the caller receives null.
                        signInfo = null;
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_CANNO_FIND_SIGNATURE);
                    }
                }
            }
            catch (Exception ex)
            {
                //忽略二维码域抛出的异常
                if (name.Contains(TGUtils.TG_QR_CODE))
                {
                    // A QR-code field that fails gives null instead of a record carrying
                    // ExceptionMsg.
                    signInfo = null;
                }
                if (null != signInfo)
                {
                    signInfo.ExceptionMsg = ex.Message;
                }
                tgLog.logWrite(ex);
            }

            return signInfo;
        }

        //缓存签名信息，支持多印章签名
        private TGSignInfo GetSignInfoEx(List<PRAcroForm.FieldInformation> fields, AcroFields af, int index, string name, int xrefId, int iOnline,
            ref Dictionary<string, TGSignInfo> signInfoDic, ref TGSignInfo curSignInfo, bool isGetAllSign, PdfReader pdfReader, string signValueObj = "")
        {
            // Handles one field together with its multi-seal parent. The parent name from
            // GetRealSignName is accepted only when the parent's /V text equals this field's, or
            // when no V text was passed in. An accepted parent that is not yet cached is built and
            // cached first, so GetSignInfo can see it while handling the child. The child goes to
            // curSignInfo and into the cache. The return value is the parent only when this call
            // created it, otherwise null.
            TGSignInfo parentSignInfo = null;
            int count = fields.Count;
            int qfIndex = 0;
            string realSignName = GetRealSignName(af, name, ref qfIndex, isGetAllSign);
            int subRealSignXrefId = 0;
            string subRealSignValueObj = "";
            bool isValidRealSignName = false;
            if (!string.IsNullOrEmpty(realSignName))
            {
                if (signInfoDic.ContainsKey(realSignName))
                {
                    subRealSignValueObj = signInfoDic[realSignName].SignValueObj;
                }
                else
                {
                    PRAcroForm.FieldInformation fin = null;
                    // Only fields from index onward are searched. GetPDFSignInfo passes the
                    // position after the current field, so a parent listed earlier is found only
                    // through the cache.
                    for (Int32 i = index; i < count; ++i)
                    {
                        fin = fields[i];
                        if (0 == fin.Name.CompareTo(realSignName))
                        {
                            subRealSignValueObj = GetSignValueObj(fin);
                            subRealSignXrefId = fin.Ref.Number;
                            break;
                        }
                    }
                }
                //比较V指针值是否同一个对象，如果相同表示该签名指针指向父域，确认为有效
                if (string.IsNullOrEmpty(signValueObj) || (0 == string.Compare(signValueObj, subRealSignValueObj)))
                {
                    // An empty signValueObj, as DeleteSignature passes, accepts any resolved
                    // parent. Mismatched V text rejects the parent, and the field is then treated
                    // as standalone.
                    isValidRealSignName = true;
                }
                else
                {
                    realSignName = "";
                }
            }

            if (isValidRealSignName && !signInfoDic.ContainsKey(realSignName))
            {
                // The parent is looked up with an empty realSignName, so GetSignInfo verifies it
                // as a full signature rather than as a child.
                parentSignInfo = GetSignInfo(af, realSignName, subRealSignXrefId, iOnline, ref signInfoDic, "", isGetAllSign, pdfReader);
                if (null != parentSignInfo)
                {
                    parentSignInfo.SignValueObj = subRealSignValueObj;
                    CacheSignInfo(parentSignInfo, ref signInfoDic);
                }
            }

            // When realSignName was cleared above, the empty value makes GetSignInfo verify this
            // field on its own.
            curSignInfo = GetSignInfo(af, name, xrefId, iOnline, ref signInfoDic, realSignName, isGetAllSign, pdfReader);
            if (null != curSignInfo)
            {
                // RealSignName and QfIndex are stored only for an accepted parent, and only after
                // GetSignInfo has already run for the child.
                if (isValidRealSignName)
                {
                    curSignInfo.RealSignName = realSignName;
                    curSignInfo.QfIndex = qfIndex;
                }
                CacheSignInfo(curSignInfo, ref signInfoDic);
            }
            return parentSignInfo;
        }
        /// <summary>
        /// Stores signInfo under its own Name and logs when it replaces an earlier entry with that
        /// name. The key is the field name, even though the local variable is called realSignName.
        /// </summary>
        private void CacheSignInfo(TGSignInfo signInfo, ref Dictionary<string, TGSignInfo> signInfoDic)
        {
            string realSignName = signInfo.Name;
            if (signInfoDic.ContainsKey(realSignName))
            {
                signInfoDic.Remove(realSignName);
                tgLog.logWrite("CacheSignInfo:" + realSignName);
            }
            signInfoDic.Add(realSignName, signInfo);
        }
        //SignatureName要求自己传输出来
        private string GetSignName(PdfReader pdfReader, int xrefId)
        {
            // Returns the name of the AcroForm field whose object number equals xrefId. Every
            // field is scanned, not only signature fields. No match is reported as
            // TG_CANNO_FIND_SIGNATURE, and a document without an AcroForm as TG_HAVE_NO_SIGNATURE.
            string signatureName = "";
            if (null == pdfReader.AcroForm)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_HAVE_NO_SIGNATURE);
            }
            PRAcroForm.FieldInformation fieldInformation = null;
            AcroFields af = pdfReader.AcroFields;
            System.Collections.Generic.List<PRAcroForm.FieldInformation> fields = pdfReader.AcroForm.Fields;
            bool isFindXrefId = false;
            //遍历所有的数据域判断 xrefId是否相等 可能会出现签名域后面还有盖章区的情况
            for (int index = 0; index < fields.Count; index++)
            {
                fieldInformation = fields[index];
                int fieldIndex = fieldInformation.Ref.Number;
                if (xrefId == fieldIndex)
                {
                    signatureName = fieldInformation.Name;
                    isFindXrefId = true;
                    break;
                }
            }
            if (!isFindXrefId)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_CANNO_FIND_SIGNATURE);
            }
            return signatureName;
        }
        /// <summary>
        /// Returns the text form of the field's raw /V entry, or an empty string when it is missing
        /// or reading fails. For an indirect reference this is its object and generation text, so
        /// two fields that share one value object give equal strings, which is how GetSignInfoEx
        /// pairs a child with its parent.
        /// </summary>
        private string GetSignValueObj(PRAcroForm.FieldInformation fin)
        {
            string valueObj = "";
            try
            {
                if (fin.Info.Contains(iTextSharp.text.pdf.PdfName.V))
                {
                    PdfObject pdo = fin.Info.Get(iTextSharp.text.pdf.PdfName.V);
                    if (null != pdo)
                    {
                        valueObj = pdo.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
            }
            return valueObj;
        }
        //根据图片指针从pdf文档中取出印章图片
        //如果为集中式印章，则从pdf文件中取得印章图片
        private static bool GetSignPic(PdfReader pdfReader, ref TGSignInfo signInfo)
        {
            // Runs only in centralized mode and only for fields that are not multi-seal children.
            // The field's normal appearance is run through ExtImageRenderListener, and the first
            // image, combined with its soft mask, replaces SealDataB64. Failures are logged and
            // leave SealDataB64 unchanged.
            bool isOk = false;
            if (!signInfo.IsMultiSeal)
            {
                if (ZJSTGetPDFSignInfoFlag)
                {
                    try
                    {
                        //从PDF中导出印章png base64数据
                        PdfStream appearance = (PdfStream)PdfReader.GetPdfObjectRelease(pdfReader.AcroFields.GetNormalAppearance(signInfo.Name));
                        PdfDictionary pdfDictionary = appearance.GetAsDict(PdfName.RESOURCES);

                        ExtImageRenderListener listener = new ExtImageRenderListener();
                        iTextSharp.text.pdf.parser.PdfContentStreamProcessor processor = new iTextSharp.text.pdf.parser.PdfContentStreamProcessor(listener);
                        processor.ProcessContent(iTextSharp.text.pdf.parser.ContentByteUtils.GetContentBytesFromContentObject(appearance), pdfDictionary);

                        // Only the first image drawn in the appearance is used. An appearance with
                        // no image makes the index throw into the catch.
                        System.Drawing.Image image = listener.Images[0];
                        System.Drawing.Image mask = listener.Masks[0];
                        signInfo.SealDataB64 = ImageToBase64(image, mask);
                    }
                    catch (Exception ex)
                    {
                        tgLog.logWrite(ex);
                    }
                }
            }
            return isOk;
        }
        //获取指定签名域的签名信息
        //参数isOnline，取值为0表示离线，1表示联网
        //方法名：TG_GetPdfSignInfo
        /*参数说明：
         * filePath：pdf文件路径
         * password：pdf文件密码,如果没设置密码则传空’’
         * XrefId：签名域的XrefId
         * isOnline:鉴权时是否联网(0:不联网 1：联网)
         * isFileType:0：fileName 1：base
         * 返回值:xml格式的字符串
         */
        //支持二维码域
        //支持加盖区,pdf中，没有PDFACTIVE标签，可以通过getpdfsignInfo获取CONTACTINFO
        public string GetPDFSignInfo(string filePath, string password = null, int xrefId = 0, int iOnline = 0, int fileType = 0)
        {
            // Reports one signature field (xrefId > 0), every signature field (0), or every
            // signature field in centralized mode (-1) as XML under GetPDFSignRes, holding
            // totalPage, a signatures list and the error code. Fields are visited in AcroForm
            // order. A multi-seal parent built for a child is written just before that child, and
            // names already cached are skipped, so no field is written twice.
            string xmlString = "";
            PdfReader pdfReader = null;
            ErrorMsgData err = TGErrorMsg.TG_OK;
            Dictionary<string, TGSignInfo> signInfoDic = null;
            XmlDocument xmlDoc = null;
            try
            {
                tgLog.logWrite("GetPDFSignInfo filePath:", filePath, ", xrefId:", xrefId.ToString(), ", iOnline:", iOnline.ToString(), ", fileType:", fileType.ToString());
                //如果设置xrefId为-1 支持集中式印章
                ZJSTGetPDFSignInfoFlag = false;
                // ZJSTGetPDFSignInfoFlag is static, so centralized mode is seen by every instance
                // until the finally block resets it.
                if (-1 == xrefId)
                {
                    xrefId = 0;
                    ZJSTGetPDFSignInfoFlag = true;
                }

                // isGetAllSign turns on the relaxed parent matching in GetRealSignName and the
                // verification shortcut for children in GetSignInfo.
                bool isGetAllSign = (0 == xrefId);
                xmlDoc = XmlUtil.CreateXmlDoc("GetPDFSignRes");
                // The password is not enforced here: a wrong non-empty password falls back to
                // opening without one.
                pdfReader = GetPdfReader(filePath, password, fileType, false);
                if (null == pdfReader.AcroForm)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_HAVE_NO_SIGNATURE);
                }
                //pdf页数
                XmlUtil.AddNode(xmlDoc, "totalPage", pdfReader.NumberOfPages.ToString());
                PRAcroForm.FieldInformation fieldInformation = null;
                AcroFields af = pdfReader.AcroFields;
                System.Collections.Generic.List<PRAcroForm.FieldInformation> fields = pdfReader.AcroForm.Fields;
                bool isFindXrefId = false;
                //遍历所有的数据域判断 xrefId是否相等 可能会出现签名域后面还有盖章区的情况
                XmlElement xmlSigList = XmlUtil.AddNode(xmlDoc, "signatures");
                signInfoDic = new Dictionary<string, TGSignInfo>();
                int fieldsCount = fields.Count;
                for (int index = 0; index < fieldsCount; index++)
                {
                    fieldInformation = fields[index];
                    string signatureName = fieldInformation.Name;
                    // Non-signature fields are skipped, so an xrefId that points at a
                    // non-signature field ends as not found.
                    Int32 fieldType = af.GetFieldType(signatureName);
                    if (AcroFields.FIELD_TYPE_SIGNATURE != fieldType)
                    {
                        continue;
                    }

                    int fieldIndex = fieldInformation.Ref.Number;
                    if (0 == xrefId || xrefId == fieldIndex)
                    {
                        // A field already in the cache was handled as the parent of an earlier
                        // child, so it is neither processed nor written again.
                        if (!signInfoDic.ContainsKey(signatureName))
                        {
                            string signValueObj = GetSignValueObj(fieldInformation);
                            TGSignInfo curSignInfo = null;
                            // index + 1 limits the search for this field's parent to the fields
                            // after it.
                            TGSignInfo parentSignInfo = GetSignInfoEx(fields, af, index + 1, signatureName, fieldIndex, iOnline, ref signInfoDic, ref curSignInfo, isGetAllSign, pdfReader, signValueObj);

                            if (null != curSignInfo)
                            {
                                if (null != parentSignInfo)
                                {
                                    //多印章的disp签名域，将印章图像传输到前开发平台
                                    GetSignPic(pdfReader, ref parentSignInfo);
                                    // The parent entry goes before the child in the XML, so a
                                    // reader sees the signature before its extra seal.
                                    XmlUtil.AddNode(xmlDoc, xmlSigList, "signinfo", parentSignInfo.ToXmlString(), true);
                                }
                                curSignInfo.SignValueObj = signValueObj;
                                //将图片Base64数据写入XML
                                GetSignPic(pdfReader, ref curSignInfo);
                                XmlUtil.AddNode(xmlDoc, xmlSigList, "signinfo", curSignInfo.ToXmlString(), true);
                            }

                            // A field counts as found even when GetSignInfo returned null. After
                            // the loop, the size of the cache tells the two outcomes apart.
                            isFindXrefId = true;

                            // For a single xrefId, the scan stops at the first matching field.
                            if (!isGetAllSign)
                            {
                                break;
                            }
                        }

                    }
                }

                // Not found means no signature field matched xrefId. Found with an empty cache
                // means every match failed to give info, which is reported as
                // TG_SIGNATURE_IS_DELETED.
                if (!isFindXrefId)
                {
                    err = TGErrorMsg.TG_CANNO_FIND_SIGNATURE;
                }
                else if (0 == signInfoDic.Count)
                {
                    err = TGErrorMsg.TG_SIGNATURE_IS_DELETED;
                }

            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            finally
            {
                // The flag is reset before the XML is built, so a failure later in the finally
                // cannot leave centralized mode on for the next call.
                ZJSTGetPDFSignInfoFlag = false;
                try
                {
                    XmlUtil.XmlSetErrorMsg(xmlDoc, err);
                    xmlString = XmlUtil.GetXmlDocString(xmlDoc);
                    tgLog.logWrite("GetPDFSignInfo signInf:", xmlString);

                    if (null != pdfReader)
                    {
                        pdfReader.Close();
                    }
                }
                catch (Exception ex)
                {
                    tgLog.logWrite(ex);
                }
            }

            return xmlString;
        }
        /// <summary>
        /// Classifies the field at xrefId. An ordinary field returns TG_OK's code, an empty name
        /// gives 2, a name containing TGUtils.TG_QR_CODE gives 3 and one containing _Finger gives
        /// 5; when both names match, _Finger wins because it is checked last. Failures return the
        /// mapped error code instead.
        /// </summary>
        public int GetPDFXrefIdType(string filePath, string password, int xrefId)
        {
            ErrorMsgData err = TGErrorMsg.TG_OK;
            PdfReader pdfReader = null;
            try
            {
                tgLog.logWrite("GetPDFXrefIdType filePath:", filePath, ", xrefId:", xrefId.ToString());
                // Opened without enforcing the password, so a wrong non-empty password is retried
                // without one.
                pdfReader = GetPdfReader(filePath, password, TG_FILE_TYPE_PATH, false);
                PdfObject objSig = pdfReader.GetPdfObject(xrefId);
                if (null == objSig)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_PDF_XREFID_CANNOT_FIND);
                }

                // The object existing is not enough: GetSignName reports TG_CANNO_FIND_SIGNATURE
                // when no AcroForm field has this object number.
                string signatureName = GetSignName(pdfReader, xrefId);
                if (string.IsNullOrEmpty(signatureName))
                {
                    err.errorCode = 2;//普通文本
                }

                if (signatureName.Contains(TGUtils.TG_QR_CODE))
                {
                    err.errorCode = 3;//二维码
                }

                if (signatureName.Contains("_Finger"))
                {
                    err.errorCode = 5;//手指域                    
                }

            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            finally
            {
                if (null != pdfReader)
                {
                    pdfReader.Close();
                }
            }
            tgLog.logWrite("GetPDFXrefIdType errMsg.errorCode:", err.errorCode.ToString());
            return err.errorCode;
        }
        /// <summary>
        /// Stores signCtrl under a fresh key and returns it, or returns 0 for a null signCtrl. The
        /// counter is pre-incremented, and keys still in use are skipped. When the counter leaves
        /// the range m_MinIndex to m_MaxIndex it wraps to m_MinIndex once per call, and a second
        /// wrap in the same call reports TG_PDF_LOAD_TOO_MANY. Example: after 100005 the next key
        /// is 100006, unless that key is taken.
        /// </summary>
        private int CachePDFSignCtrl(PDFSignCtrl signCtrl)
        {
            int key = 0;
            if (null != signCtrl)
            {
                bool isRetry = true;
                do
                {
                    if (m_PDFSignIndex < m_MinIndex || m_PDFSignIndex > m_MaxIndex)
                    {
                        if (isRetry)
                        {
                            isRetry = false;
                            m_PDFSignIndex = m_MinIndex;
                        }
                        else
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_PDF_LOAD_TOO_MANY);
                        }
                    }
                    m_PDFSignIndex++;
                } while (m_PDFSignCtrl.ContainsKey(m_PDFSignIndex));
                m_PDFSignCtrl.Add(m_PDFSignIndex, signCtrl);
                key = m_PDFSignIndex;
            }
            return key;
        }

        //打开PDF文档
        //如果打开的文档被控制为只读或者加了密码，返回错误提示
        public int LoadPDF(string filePath, string password = null)
        {
            // Returns a session key for the other signing calls, or 0 on failure. LastError is
            // reset first and any session already open on the same path is closed and dropped. The
            // file may then be rewritten in place by PdfFormart when IsFormartPDF is 1, and the
            // reader is opened with the password enforced.
            int retCode = 0;
            PdfReader pdfReader = null;

            try
            {
                TGErrorMsg.LastError = TGErrorMsg.TG_OK;

                tgLog.logWrite("LoadPDF filePath:", filePath);
                //如果PDF文档已经加载过
                try
                {
                    // Iterates over a copy so entries can be removed from m_PDFSignCtrl inside the
                    // loop. A failure here is only logged, and loading continues.
                    foreach (KeyValuePair<int, PDFSignCtrl> kvPair in new List<KeyValuePair<int, PDFSignCtrl>>(m_PDFSignCtrl))
                    {
                        if (0 == kvPair.Value.GetFilePath().CompareTo(filePath))
                        {
                            kvPair.Value.Close();
                            tgLog.logWrite("LoadPDF Remove Key", kvPair.Key.ToString());
                            m_PDFSignCtrl.Remove(kvPair.Key);
                        }
                    }
                }
                catch (Exception ex)
                {
                    tgLog.logWrite(ex);
                }
                //1.按配置整理文档
                if (1 == TGConfig.IsFormartPDF)
                {
                    // The return code is ignored. PdfFormart refuses documents that already have
                    // form fields, so signed files are left unchanged.
                    PdfFormart(filePath, password);
                }
                // Forced mode: the document must open with full permissions, so a file opened with
                // only its user password fails to load.
                pdfReader = GetPdfReader(filePath, password, TG_FILE_TYPE_PATH);
                //2.强制读取密码文件
                PDFSignCtrl signCtrl = new PDFSignCtrl(pdfReader, filePath);
                retCode = CachePDFSignCtrl(signCtrl);
            }
            catch (Exception ex)
            {
                // The reader is closed only on failure; on success it stays with the cached
                // PDFSignCtrl.
                if (null != pdfReader)
                {
                    pdfReader.Close();
                }
                //统一的异常处理，主要是到getLastError取
                TGErrorMsg.GetErrorMsg(ex);
            }

            tgLog.logWrite("LoadPDF nRes:", retCode.ToString());
            return retCode;
        }

        /*方法名：TG_SetSignatureInfo
         * 参数说明：
         * xmlSignInfo：xml格式字符数组
         *  <ROOT>  
         *      <CertB64 value=""/>
         *      <HashOid value=""/>
         *      <CertNum value=""/>
         *      <SignCode value=""/>
         *      <SignTime value="2012-1-12"/>
         *      <PosPage value="2"/>
         *      <PosX value=""/>
         *      <PosY value=""/>
         *      <QFStorePath value=""/>
         *      <SignatureName value=""/>
         *      <SignReason value=""/>
         *      <SignLocation value=""/>
         *      <SignRectW value=""/>
         *      <SignRectH value=""/>
         *  </ROOT>
         */
        public int SetSignatureInfo(int pdfKey, string signatureInfo)
        {
            // Forwards the signature-parameter XML to the session's PDFSignCtrl, together with the
            // time-stamp client and force flag held at this moment. A SetTimeStamp made after this
            // call is not passed along here. The result is the controller's code or the mapped
            // exception.
            ErrorMsgData err = TGErrorMsg.TG_OK;
            try
            {
                tgLog.logWrite("SetSignatureInfo:", pdfKey.ToString(), signatureInfo);
                if (!m_PDFSignCtrl.ContainsKey(pdfKey))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                }
                if (string.IsNullOrEmpty(signatureInfo))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_PARAM_IS_EMPTY);
                }
                err.errorCode = m_PDFSignCtrl[pdfKey].SetSignatureInfo(signatureInfo, m_TsaClient, m_isTsaForce);
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }

            tgLog.logWrite("SetSignatureInfo:", err.errorCode.ToString());
            return err.errorCode;
        }

        //获取摘要信息Hash 通过指定的算法对文件进行处理
        public string GetFileContentHash(int pdfKey, string hashOid)
        {
            // Returns the base64 hash from the session's PDFSignCtrl for the given hash OID, or an
            // empty string when the key is unknown or hashing fails.
            string hashDataBase64 = "";
            try
            {
                tgLog.logWrite("GetFileContentHash:", pdfKey.ToString(), hashOid);
                if (!m_PDFSignCtrl.ContainsKey(pdfKey))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                }

                hashDataBase64 = m_PDFSignCtrl[pdfKey].GetFileContentHash(hashOid);
            }
            catch (Exception ex)
            {
                TGErrorMsg.GetErrorMsg(ex);
            }
            tgLog.logWrite("GetFileContentHash:", hashDataBase64);
            return hashDataBase64;
        }

        //存储签名信息
        public int AddSignData(int pdfKey, string signDataB64)
        {
            // Hands the base64 signature value to the session's PDFSignCtrl. An unknown key gives
            // TG_INVALID_VALUE's code.
            ErrorMsgData err = TGErrorMsg.TG_OK;
            try
            {
                tgLog.logWrite("AddSignData:", pdfKey.ToString(), signDataB64);
                if (!m_PDFSignCtrl.ContainsKey(pdfKey))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                }
                m_PDFSignCtrl[pdfKey].AddSignData(signDataB64);
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            tgLog.logWrite("AddSignData:", err.errorCode.ToString());
            return err.errorCode;
        }

        /// <summary>
        /// Writes the session's document to filePath through PDFSignCtrl. Any IOException, such as
        /// a locked or read-only target, is reported as TG_FILE_WITHOUT_PERMISSION.
        /// </summary>
        public int SavePDFFile(int pdfKey, string filePath)
        {
            ErrorMsgData err = TGErrorMsg.TG_OK;
            try
            {
                tgLog.logWrite("SavePDFFile:", pdfKey.ToString(), filePath);
                if (!m_PDFSignCtrl.ContainsKey(pdfKey))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                }
                m_PDFSignCtrl[pdfKey].SavePDFFile(filePath);
            }
            catch (IOException ex)
            {
                tgLog.logWrite(ex);
                err = TGErrorMsg.TG_FILE_WITHOUT_PERMISSION;
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            tgLog.logWrite("SavePDFFile:", err.errorCode.ToString());
            return err.errorCode;
        }

        //关闭
        public int ClosePDFFile(int pdfKey)
        {
            // Key 0 closes every session, and any other key closes just that one; an unknown key
            // gives TG_INVALID_VALUE. With no open sessions, every key returns success, known or
            // not. A full garbage collection runs afterwards in every case.
            ErrorMsgData err = TGErrorMsg.TG_OK;
            try
            {
                tgLog.logWrite("ClosePDFFile:", pdfKey.ToString());
                //释放DLL中的空间
                if (0 < m_PDFSignCtrl.Count)
                {
                    if (pdfKey == 0)
                    {
                        foreach (KeyValuePair<int, PDFSignCtrl> kvPair in new List<KeyValuePair<int, PDFSignCtrl>>(m_PDFSignCtrl))
                        {
                            kvPair.Value.Close();
                            m_PDFSignCtrl.Remove(kvPair.Key);
                        }
                    }
                    else
                    {
                        if (m_PDFSignCtrl.ContainsKey(pdfKey))
                        {
                            m_PDFSignCtrl[pdfKey].Close();
                            m_PDFSignCtrl.Remove(pdfKey);
                        }
                        else
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            finally
            {
                //强行释放内存空间
                System.GC.Collect();
            }
            tgLog.logWrite("ClosePDFFile:", err.errorCode.ToString());
            return err.errorCode;
        }
        //设置时间戳服务器 tsa的形式进行处理
        public int SetTimeStamp(string tsaUrl, string username, string password, string digestAlgorithm, int isForce)
        {
            // Replaces the time-stamp settings that later SetSignatureInfo calls use. Both
            // settings are cleared first, so an empty URL or a rejected algorithm leaves signing
            // without a TSA. The digest defaults to SHA-1, and only SHA-1 or SHA-256 in any letter
            // case is accepted, e.g. sha-256 becomes SHA-256. Anything else returns
            // TG_INVALID_VALUE's code.
            int nRes = 0;
            m_isTsaForce = false;
            m_TsaClient = null;
            if (!string.IsNullOrEmpty(tsaUrl))
            {
                tgLog.logWrite("SetTimeStamp, tsaUrl:", tsaUrl, "username:", username, "digestAlgorithm:", digestAlgorithm, "isForce:", isForce.ToString());

                string algorithm = "SHA-1";
                if (!string.IsNullOrEmpty(digestAlgorithm))
                {
                    string strDigestAlgorithm = digestAlgorithm.ToUpper();
                    //摘要算法仅支持sha-1和sha-256
                    if (0 == strDigestAlgorithm.CompareTo("SHA-1")
                        || 0 == strDigestAlgorithm.CompareTo("SHA-256"))
                    {
                        algorithm = strDigestAlgorithm;
                    }
                    else
                    {
                        nRes = TGErrorMsg.TG_INVALID_VALUE.errorCode;
                    }
                }

                if (0 == nRes)
                {
                    // 0x1000 is the 4096-byte token size estimate given to TSAClientBouncyCastle.
                    // Any non-zero isForce turns on forced time-stamp checking.
                    m_TsaClient = new TSAClientBouncyCastle(tsaUrl, username, password, 0x1000, algorithm);

                    //是否强制校验时间戳有效性
                    m_isTsaForce = isForce == 0 ? false : true;
                }
            }
            tgLog.logWrite("SetTimeStamp nRes:", nRes.ToString());
            return nRes;
        }
        // 搜索关键字
        /*参数:
         * filePath:要搜索的文件路径
         * password:文件打开密码
         * keyWord:要搜索的关键字
         * ignoreCase:是否忽略大小写
         * */					
        public string SearchKeyword(string filePath, string password, string keyWord, int ignoreCase)
        {
            // Opens the file without enforcing the password and returns PdfHelper's XML result, or
            // an empty string on any failure. Errors are only logged here.
            string xmlString = "";
            PdfReader pdfReader = null;
            try
            {
                tgLog.logWrite("SearchKeyword filePath:", filePath, "keyWord:", keyWord,"ignoreCase:", ignoreCase.ToString());
                pdfReader = GetPdfReader(filePath, password, TG_FILE_TYPE_PATH, false);
                xmlString = PdfHelper.SearchKeyword(pdfReader, keyWord, ignoreCase);
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
            }
            finally
            {
                if (null != pdfReader)
                {
                    pdfReader.Close();
                }
            }
            tgLog.logWrite("SearchKeyword:", xmlString);
            return xmlString;
        }
        /*方法名：TG_DeleteSignature
         * 功能：移除签名域的PDF内容
         * 参数说明：
         * 参数：
         * filePath：pdf文件路径
         * password：pdf文件密码,如果没设置密码则传空’’
         * XrefId：签名域的XrefId
         * despFilePath：移除签名后的文件存储路径
         * delLevel:删除等级(0:删除最后一个合法签名,1:允许删除任一签名，但必须在当前pdf文件下,2：允许验签失败的删除最后一个合法签名 )
         * 返回值:int类型
         * ErrorCode：错误码；
         */
        //移除签名域的PDF内容
        //将文档进行版本恢复，把最新的签名重写
        public int DeleteSignature(string filePath, string password, int xrefId, string despFilePath, int delLevel)
        {
            // Removes the signature at xrefId by writing out the revision extracted for it, either
            // to despFilePath or over filePath when despFilePath is empty. Levels 0 to 2 require
            // the signature to cover the whole document, and levels 0 and 1 also require it to
            // verify. Level 0 further requires CertHelper.CheckCertOwner to accept its
            // certificate, while level 3 skips all three checks. A multi-seal child is redirected
            // to its parent signature before the checks.
            ErrorMsgData err = TGErrorMsg.TG_OK;
            PdfReader pdfReader = null;
            try
            {
                tgLog.logWrite("DeleteSignature filePath:", filePath, ", xrefId:", xrefId.ToString(), ", despFilePath", despFilePath, ", delLevel", delLevel.ToString());
                if (DEL_SIGNATURE_LEVEL_0 > delLevel || DEL_SIGNATURE_LEVEL_3 < delLevel)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                }
                // Forced mode: without full permissions the document is refused before any
                // signature is examined.
                pdfReader = GetPdfReader(filePath, password);
                string signatureName = GetSignName(pdfReader, xrefId);
                if (string.IsNullOrEmpty(signatureName))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_CANNO_FIND_SIGNATURE);
                }
                AcroFields af = pdfReader.AcroFields;

                //获取最后一个合法签名
                Dictionary<string, TGSignInfo> signInfoDic = new Dictionary<string, TGSignInfo>();
                TGSignInfo sigInfo = null;
                // Called with index 0, online mode 0 and empty V text: the parent is searched
                // across all fields, accepted without comparing value objects, and SES checks run
                // offline.
                TGSignInfo parentSignInfo = GetSignInfoEx(pdfReader.AcroForm.Fields, af, 0, signatureName, xrefId, 0, ref signInfoDic, ref sigInfo, false, pdfReader);

                if (null == sigInfo)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_CANNO_FIND_SIGNATURE);
                }
                else
                {
                    // For a child seal, the checks and the removal apply to the parent signature
                    // field and its info.
                    if (sigInfo.IsMultiSeal)
                    {
                        signatureName = sigInfo.RealSignName;
                        sigInfo = parentSignInfo;
                    }
                    //第0和第1级要求本签名是最后一个
                    if (delLevel <= DEL_SIGNATURE_LEVEL_2
                        && !af.SignatureCoversWholeDocumentEx(signatureName, AcroFields.SignatureCovertCheckType.NoCheckCover))
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_IS_NOT_LAST_SIGNATURE);
                    }

                    //验证PDF删除前签名是合法的
                    if (delLevel <= DEL_SIGNATURE_LEVEL_1
                        && 0 == sigInfo.Verify)
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGNATURE_VERIFY_FAILED);
                    }

                    if (DEL_SIGNATURE_LEVEL_0 == delLevel)
                    {
                        //不允许删除非当前证书所签名的PDF，防止第三方恶意删除PDF内容
                        err = CertHelper.CheckCertOwner(sigInfo.CertB64);
                        if (err.errorCode != TGErrorMsg.TG_OK.errorCode)
                        {
                            TGErrorMsg.ThrowErrMsg(err);
                        }
                    }
                }

                //重写PDF到字节流中
                Stream delPDFStream = af.ExtractLastRevision(signatureName);
                // The stream returned by ExtractLastRevision is read in full, and a null stream is
                // reported as TG_DELETE_SIGNATURE_ERR.
                if (null == delPDFStream)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_DELETE_SIGNATURE_ERR);
                }
                // The length is cast to Int32 for a single Read call, and only iLen bytes, the
                // count actually returned, are written.
                byte[] delPdfByte = new byte[delPDFStream.Length];
                delPDFStream.Seek(0, SeekOrigin.Begin);
                int iLen = delPDFStream.Read(delPdfByte, 0, (Int32)delPDFStream.Length);
                delPDFStream.Close();

                // The reader is closed and cleared before writing, because the target defaults to
                // the source path; clearing it also makes the finally block skip it.
                pdfReader.Close();
                pdfReader = null;

                //写缓存到文件
                if (string.IsNullOrEmpty(despFilePath))
                {
                    despFilePath = filePath;
                }
                // FileMode.Create truncates an existing file, and this happens only after the
                // whole revision is held in memory.
                FileStream fs = new FileStream(despFilePath, FileMode.Create, FileAccess.Write);
                try
                {
                    fs.Write(delPdfByte, 0, iLen);
                    fs.Flush();
                }
                finally
                {
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            finally
            {
                if (null != pdfReader)
                {
                    pdfReader.Close();
                }
            }

            tgLog.logWrite("DeleteSignature:", err.errorCode.ToString());
            return err.errorCode;
        }
        /// <summary>
        /// Maps the extension after the last dot, upper-cased, to a CONV_DOC_TYPE value:
        /// report.Docx gives DOCX and CONV_DOC_TYPE_WORD. An unlisted extension gives
        /// CONV_DOC_TYPE_SUFFIX (0), which ConvertToPDF then rejects as unsupported. A path with no
        /// dot uses the whole path as the extension.
        /// </summary>
        private int GetConvFileTypeBySuffix(string srcFilePath)
        {
            int convFileType = CONV_DOC_TYPE_SUFFIX;
            string suffix = srcFilePath.Substring(srcFilePath.LastIndexOf(".") + 1, srcFilePath.Length - srcFilePath.LastIndexOf(".") - 1);
            suffix = suffix.ToUpper();
            if (suffix.CompareTo("DOCX") == 0 || suffix.CompareTo("DOC") == 0)
            {
                convFileType = CONV_DOC_TYPE_WORD; //文件后缀为doc或docx
            }
            else if (suffix.CompareTo("TIF") == 0 || suffix.CompareTo("TIFF") == 0)
            {
                convFileType = CONV_DOC_TYPE_TIF; //文件后缀为tif或者tiff
            }
            else if (suffix.CompareTo("WPS") == 0)
            {
                convFileType = CONV_DOC_TYPE_WPS;//文件后缀为wps
            }
            else if (suffix.CompareTo("JPEG") == 0 || suffix.CompareTo("GIF") == 0 || suffix.CompareTo("JPG") == 0 || suffix.CompareTo("PNG") == 0 || suffix.CompareTo("BMP") == 0)
            {
                convFileType = CONV_DOC_TYPE_PIC;//文件后缀为jpeg，gif，jpg，png，bmp
            }
            else if (suffix.CompareTo("PDF") == 0)
            {
                convFileType = CONV_DOC_TYPE_TOGRAY; //文件后缀为pdf文件进行加水印
            }
            else if (suffix.CompareTo("XLSX") == 0 || suffix.CompareTo("XLS") == 0)
            {
                convFileType = CONV_DOC_TYPE_EXCEL; //文件后缀为xlsx和xls文件转换pdf
            }
            else if (suffix.CompareTo("PPTX") == 0 || suffix.CompareTo("PPT") == 0)
            {
                convFileType = CONV_DOC_TYPE_PPT; //文件后缀为pptx和ppt文件转换pdf
            }
            return convFileType;
        }
        //convFileType为0则自动识别类型
        public int ConvertToPDF(string srcFilePath, string pdfFilePath, int nType, string password = null)
        {
            // Converts srcFilePath to a PDF at pdfFilePath with the converter chosen by nType, and
            // returns the error code. The output is then opened once without password enforcement,
            // so a converter that reports success but writes an unreadable file still ends with a
            // load error.
            ErrorMsgData err = TGErrorMsg.TG_OK;

            PdfReader pdfReader = null;
            try
            {
                if (string.IsNullOrEmpty(srcFilePath) || string.IsNullOrEmpty(pdfFilePath))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_PARAM_IS_EMPTY);
                }
                // Forward slashes become backslashes in both paths before the write check and the
                // converters.
                srcFilePath = srcFilePath.Replace('/', '\\');
                pdfFilePath = pdfFilePath.Replace('/', '\\');

                TGUtils.CheckFileWritePower(pdfFilePath, true, true);

                if (!File.Exists(srcFilePath))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_FILE_ISNOT_EXISTS);
                }
                // Auto-detection happens only after the source is known to exist.
                if (nType == CONV_DOC_TYPE_SUFFIX)
                {
                    nType = GetConvFileTypeBySuffix(srcFilePath);
                }
                switch (nType)
                {
                    case CONV_DOC_TYPE_WORD:
                        // A Word failure, whether reported as a code or thrown, falls back to the
                        // WPS converter, and the WPS code becomes the result.
                        try
                        {
                            err = TGPDFConvert.ConvertWordToPDF(srcFilePath, pdfFilePath);
                            if (err.errorCode != TGErrorMsg.TG_OK.errorCode)
                            {
                                TGErrorMsg.ThrowErrMsg(err);
                            }
                        }
                        catch (Exception ex)
                        {
                            //Word本地转Pdf失败，则尝试Wps转换，两个平台都可以转换
                            err = TGPDFConvert.ConvertWpsToPDF(srcFilePath, pdfFilePath);
                            tgLog.logWrite(ex);
                        }
                        break;
                    case CONV_DOC_TYPE_WPS:
                        err = TGPDFConvert.ConvertWpsToPDF(srcFilePath, pdfFilePath);
                        break;
                    case CONV_DOC_TYPE_TIF:  //tif文件
                        err = TGPDFConvert.ConvertTifToPDF(srcFilePath, pdfFilePath);
                        break;
                    case CONV_DOC_TYPE_PIC: //jpeg，gif，jpg，png，bmp图片
                        err = TGPDFConvert.ConvertPicToPDF(srcFilePath, pdfFilePath);
                        break;
                    case CONV_DOC_TYPE_TOGRAY://PDF文件
                        err = TGPDFConvert.ConvertPDFToGray(srcFilePath, password, pdfFilePath);
                        break;
                    case CONV_DOC_TYPE_EXCEL:
                        err = TGPDFConvert.ConvertExcelToPDF(srcFilePath, pdfFilePath);
                        break;
                    case CONV_DOC_TYPE_PPT:
                        err = TGPDFConvert.ConvertPPTToPDF(srcFilePath, pdfFilePath);
                        break;
                    default:
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_NOT_SUPPORT_FILE_TYPE);
                        break;
                }

                // The reader is opened only to confirm that the output loads; the finally block
                // closes it.
                if (err.errorCode == TGErrorMsg.TG_OK.errorCode)
                {
                    pdfReader = GetPdfReader(pdfFilePath, "", TG_FILE_TYPE_PATH, false);
                }
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            finally
            {
                if (null != pdfReader)
                {
                    pdfReader.Close();
                }

                //避免转换后的doc不能删除系统会出现word程序
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }

            return err.errorCode;

        }
        //add waterMark
        //仿照word的逻辑写了一个png转换器，用来将word预置的水印内容转为PNG

        private bool ParsePos(string strPos, ref float fPos)
        {
            // Parses 30% into 30 and returns true, or 120 into 120 and returns false; text after
            // the % sign is ignored. The number is read as an integer, so a decimal such as 12.5
            // makes Convert.ToInt32 throw.
            bool isPercent = false;
            int posPercent = strPos.IndexOf('%');
            string strTem = strPos;
            if (-1 != posPercent)
            {
                strTem = strPos.Substring(0, posPercent);
                isPercent = true;
            }
            fPos = Convert.ToInt32(strTem);
            return isPercent;
        }
        /// <summary>
        /// Draws the watermark described by wmInfo onto a transparent bitmap, turns it into a PNG
        /// image and stamps it over or under the content of every page selected by pages. Percent
        /// positions are recomputed for each page from its crop box; absolute positions are used as
        /// given. Output goes to outFile, or, when outFile is empty, to a stream from
        /// TGUtils.CreateFileStream whose file is then copied over filePath. Returns 0 or the
        /// mapped error code.
        /// </summary>
        public int AddWaterMark(string filePath, string password, string outFile, string wmInfo, string pages, string posX, string posY, int isOverContent)
        {
            PdfReader pdfReader = null;
            PdfStamper pdfStamper = null;
            FileStream fs = null;
            Int32 nRes = 0;
            bool isOutFileEmpty = false;
            try
            {
                tgLog.logWrite("filePath:", filePath, "wmInfo:", wmInfo, "pages:", pages, "posX:", posX, "posX:", posY, "isOverContent:", isOverContent.ToString());
                // Forced password mode: PdfStamper needs a reader opened with full permissions.
                pdfReader = GetPdfReader(filePath, password);
                XmlDocument xmlDoc = new XmlDocument();
                // No resolver is set, so external DTDs or entities referenced by wmInfo are not
                // fetched.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(wmInfo);
                CaltaLio.seal.SES_WaterMark waterMarkObj = new CaltaLio.seal.SES_WaterMark();
                waterMarkObj.LoadByXML(xmlDoc.DocumentElement);
                // Format32bppArgb gives a transparent background, so only the drawn watermark
                // shows on the page.
                System.Drawing.Image sealImage = new System.Drawing.Bitmap(waterMarkObj.Width, waterMarkObj.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                //add water mark to back pic
                ImageUtil.DrawWaterMark(ref sealImage, waterMarkObj, false);

                //create pdf image
                iTextSharp.text.Image waterMarkPic = iTextSharp.text.Image.GetInstance(sealImage, System.Drawing.Imaging.ImageFormat.Png);
                waterMarkPic.RotationDegrees = waterMarkObj.Rotate;

                float fX = 0;
                float fY = 0;
                bool isXPercent = ParsePos(posX, ref fX);
                bool isYPercent = ParsePos(posY, ref fY);
                float xPos = fX;
                float yPos = fY;

                fs = (FileStream)TGUtils.CreateFileStream(outFile);
                pdfStamper = new PdfStamper(pdfReader, fs);
                PdfContentByte pdfContent = null;
                int[] pageNums = TGSignatureInfo.GetPageNums(pdfReader.NumberOfPages, pages);
                for (int i = 0; i < pageNums.Length; i++)
                {
                    // isOverContent 1 draws above the page content; any other value draws beneath
                    // it.
                    if (1 == isOverContent)
                    {
                        pdfContent = pdfStamper.GetOverContent(pageNums[i]);
                    }
                    else
                    {
                        pdfContent = pdfStamper.GetUnderContent(pageNums[i]);
                    }
                    Rectangle pageRect = pdfReader.GetCropBox(pageNums[i]);
                    //百分比位置按页面剩余空间换算
                    if (isXPercent)
                    {
                        // Percent positions use the space left after the image: a 600-point-wide
                        // crop box, a 100-point image and 50% give (600 - 100) * 50 / 100 = 250.
                        xPos = (pageRect.Width - waterMarkPic.Width) * fX / 100;
                    }
                    if (isYPercent)
                    {
                        yPos = (pageRect.Height - waterMarkPic.Height) * fY / 100;
                    }

                    // Only the coordinates given as percentages change from page to page; absolute
                    // values stay as parsed.
                    waterMarkPic.SetAbsolutePosition(xPos, yPos);
                    pdfContent.AddImage(waterMarkPic);
                }
                //关闭字节流，释放资源
                if (null != pdfStamper)
                {
                    // Closing the stamper is what writes the finished PDF into fs, so it has to
                    // happen before the copy below. Stamper and reader are nulled so the finally
                    // block does not close them again.
                    pdfStamper.Close();
                    pdfStamper = null;
                }
                if (null != pdfReader)
                {
                    pdfReader.Close();
                    pdfReader = null;
                }

                string fileTmp = fs.Name;
                if (string.IsNullOrEmpty(outFile))
                {
                    isOutFileEmpty = true;
                    outFile = filePath;
                    //rename out file
                    TGUtils.FileCopy(fileTmp, outFile, true);
                }

            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
                ErrorMsgData errMsgData = TGErrorMsg.GetErrorMsg(ex);
                nRes = errMsgData.errorCode;
            }
            finally
            {
                if (null != pdfStamper)
                {
                    pdfStamper.Close();
                }
                if (null != pdfReader)
                {

                    pdfReader.Close();
                }
                if (null != fs)
                {
                    // isOutFileEmpty tells FileStreamRelease whether this stream's file was the
                    // one copied over filePath.
                    TGUtils.FileStreamRelease(fs, isOutFileEmpty);
                    fs = null;
                }
            }
            return nRes;
        }

        //创建新的PDF文档
        public int CreatePDFInit(string filePath, float pageWidth, float pageHeight)
        {
            // Starts a new document build through m_CreatePDF, creating the builder on first use
            // and reusing it afterwards. The code comes from TGCreatePDF.CreatePDFInit.
            ErrorMsgData err = TGErrorMsg.TG_OK;
            try
            {
                if (null == m_CreatePDF)
                {
                    m_CreatePDF = new TGCreatePDF();
                }
                err.errorCode = m_CreatePDF.CreatePDFInit(filePath, pageWidth, pageHeight);
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            return err.errorCode;
        }

        /// <summary>
        /// Adds the page content in pageInfo to the document started by CreatePDFInit. Before any
        /// init call, it reports TG_INTERFACENOTINIT.
        /// </summary>
        public int CreatePDFUpdate(string pageInfo)
        {
            ErrorMsgData err = TGErrorMsg.TG_OK;
            try
            {
                if (null == m_CreatePDF)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INTERFACENOTINIT);
                }
                err.errorCode = m_CreatePDF.CreatePDFUpdate(pageInfo);
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            return err.errorCode;
        }
        /// <summary>
        /// Completes the document started by CreatePDFInit. m_CreatePDF is kept, so a later
        /// CreatePDFInit reuses the same builder.
        /// </summary>
        public int CreatePDFFinish()
        {
            ErrorMsgData err = TGErrorMsg.TG_OK;
            try
            {
                if (null == m_CreatePDF)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INTERFACENOTINIT);
                }
                err.errorCode = m_CreatePDF.CreatePDFFinish();
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            return err.errorCode;
        }


        //获取pdf文档中最后一个签名
        //For VC只处理OK,INVALID_VALUE,PDF_FILE_NOT_EXIST,LOAD_PDF_ERROR,PDF_NEED_PASSWORD
        public string GetPDFLastSignature(string filePath, string password)
        {
            // Returns XML under GetPDFLastSignatureRes for the newest signature: its certificate
            // CN, serial number and base64, plus one sealList entry for it and for each multi-seal
            // child that names it as parent. Fields are scanned from last to first. Before the
            // first match, non-matching fields are skipped; after it, the first non-matching field
            // ends the scan. The code stays TG_CANNO_FIND_SIGNATURE when nothing matches.
            string xmlString = "";
            PdfReader pdfReader = null;
            ErrorMsgData err = TGErrorMsg.TG_CANNO_FIND_SIGNATURE;
            XmlDocument xmlDoc = null;
            try
            {
                tgLog.logWrite("GetPDFLastSignature filePath:", filePath);
                xmlDoc = XmlUtil.CreateXmlDoc("GetPDFLastSignatureRes");
                pdfReader = GetPdfReader(filePath, password, TG_FILE_TYPE_PATH, false);
                if (null == pdfReader.AcroForm)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_HAVE_NO_SIGNATURE);
                }

                PRAcroForm.FieldInformation fieldInformation = null;
                AcroFields af = pdfReader.AcroFields;
                System.Collections.Generic.List<PRAcroForm.FieldInformation> fields = pdfReader.AcroForm.Fields;

                XmlElement xmlLastSig = XmlUtil.AddNode(xmlDoc, "lastSignature");

                int fieldsCount = fields.Count;
                bool hadWrited2xml = false;
                string curSignName = null;
                //反序遍历，以便返回最近一个
                for (int index = fieldsCount - 1; index >= 0; index--)
                {

                    fieldInformation = fields[index];
                    string signatureName = fieldInformation.Name;
                    int qfIndex = 0;
                    bool isMultiSeal = false;
                    bool isFind = false;
                    //如果两个签名域前后签名，后一个签名有效性验证为true，如果设置
                    //AcroFields.SignatureCovertCheckType.CheckCoveredEntire则会判断后一个是无效的。但是其实要的就是后一个签名的验签结果
                    //所以，可以把在任一情况下满足后一个签名覆盖否则签名同一个父域均可以
                    string realSignName = GetRealSignName(af, signatureName, ref qfIndex, false);
                    // A field that resolves to no parent is a candidate only if it covers the
                    // whole document under NoCheckCover. A field whose parent is the signature
                    // already found is taken as one of its seals.
                    if (string.IsNullOrEmpty(realSignName))
                    {
                        isFind = af.SignatureCoversWholeDocumentEx(signatureName, AcroFields.SignatureCovertCheckType.NoCheckCover);
                    }
                    else if (null != curSignName && 0 == curSignName.CompareTo(realSignName))
                    {
                        isMultiSeal = true;
                        isFind = true;
                    }

                    if (!isFind)
                    {
                        // err leaves TG_CANNO_FIND_SIGNATURE only at the first match, so its value
                        // decides whether to keep searching or stop.
                        if (TGErrorMsg.TG_OK.errorCode != err.errorCode)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                    err = TGErrorMsg.TG_OK;
                    TGSignInfo signInfo = new TGSignInfo();
                    //取一次就好,获取证书信息
                    if (!hadWrited2xml)
                    {
                        // Certificate data is taken from the first match only, which is the newest
                        // signature. curSignName then anchors the matching of its child seals.
                        string certString = af.GetSignCertB64(signatureName);
                        string userName = CertHelper.GetCertInfo(certString, CertHelper.SGD_GET_CERT_SUBJECT_CN);
                        string userId = CertHelper.GetCertInfo(certString, CertHelper.SGD_GET_CERT_SERIAL);
                        XmlUtil.AddNode(xmlDoc, xmlLastSig, "certcn", userName);
                        XmlUtil.AddNode(xmlDoc, xmlLastSig, "certsn", userId);
                        XmlUtil.AddNode(xmlDoc, xmlLastSig, "certb64", certString);
                        hadWrited2xml = true;
                        curSignName = signatureName;
                    }

                    //添加一个印章域的信息
                    //签名Ref
                    signInfo.XrefId = fieldInformation.Ref.Number;
                    signInfo.Name = signatureName;
                    //支持多印章
                    if (isMultiSeal)
                    {
                        signInfo.QfIndex = qfIndex;
                        signInfo.IsMultiSeal = isMultiSeal;
                        signInfo.RealSignName = realSignName;
                    }
                    // Only the first widget's page and rectangle are reported, clipped to the page
                    // by CovertSealArea.
                    IList<AcroFields.FieldPosition> ilist = af.GetFieldPositions(signatureName);
                    signInfo.PageNo = ilist[0].page;
                    //坐标点可能会越界,进行越界检查
                    ilist[0].position = TGSignatureInfo.CovertSealArea(pdfReader, ilist[0].page, ilist[0].position, true);
                    signInfo.PosX = ilist[0].position.Left;
                    signInfo.PosY = ilist[0].position.Bottom;
                    signInfo.PosW = ilist[0].position.Right - ilist[0].position.Left;
                    signInfo.PosH = ilist[0].position.Top - ilist[0].position.Bottom;

                    // Each match adds its own sealList node, using the ToXmlString(1) form.
                    XmlUtil.AddNode(xmlDoc, xmlLastSig, "sealList", signInfo.ToXmlString(1), true);
                }
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            finally
            {
                try
                {
                    XmlUtil.XmlSetErrorMsg(xmlDoc, err);
                    xmlString = XmlUtil.GetXmlDocString(xmlDoc);
                    tgLog.logWrite("GetPDFLastSignature:", xmlString);

                    if (null != pdfReader)
                    {
                        pdfReader.Close();
                    }
                }
                catch (Exception ex)
                {
                    tgLog.logWrite(ex);
                }
            }

            return xmlString;
        }
        //返回最后一次错误信息
        public int TG_GetLastError()
        {
            // Returns the code stored in TGErrorMsg.LastError, which LoadPDF resets at its start.
            return TGErrorMsg.LastError.errorCode;
        }
        //修改二/三代PDF的密码提供接口
        public int ChangePdfPassword(string sourcepath, string sourcepsw, string desppath, string desppsw, string despownerpsw, int permissions)
        {
            // Re-encrypts the source with new user and owner passwords and the given permission
            // bits, and writes it to desppath. The source must open with full permissions. The
            // strength flag true selects iText's 128-bit encryption.
            ErrorMsgData err = TGErrorMsg.TG_OK;
            PdfReader srcPdf = null;
            Stream despStream = null;
            try
            {
                srcPdf = GetPdfReader(sourcepath, sourcepsw);
                despStream = new FileStream(desppath, FileMode.Create);
                if (null != despStream && null != srcPdf)
                {
                    PdfEncryptor.Encrypt(srcPdf, despStream, true, desppsw, despownerpsw, permissions);

                }
                else
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_FILE_WITHOUT_PERMISSION);
                }
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            finally
            {
                if (null != srcPdf)
                {
                    srcPdf.Close();
                    srcPdf.Dispose();
                }
                if (null != despStream)
                {
                    despStream.Close();
                    despStream.Dispose();
                }
            }
            return err.errorCode;
        }
        /////////////////////////以下方法为整理签名文件方法 仿照是pdfReaderRectifiers 重写的/////////////////////////////
        public int PdfFormart(string filePath, string password)
        {
            // Rewrites filePath in place as a plain copy of its pages and keeps the bookmarks.
            // Pages go into a temporary file through GetPDFFormart, and that file is copied over
            // the original only when every step succeeded. Documents with any form field are
            // refused. An IOException is reported as TG_FILE_WITHOUT_PERMISSION.
            ErrorMsgData err = TGErrorMsg.TG_OK;
            PdfReader reader = null;
            Document document = null;
            PdfWriter writer = null;
            string tmpFile = null;
            try
            {
                TGUtils.CheckFileWritePower(filePath, true, false);
                tmpFile = TGUtils.GenTempFile();

                reader = GetPdfReader(filePath, password);
                // Bookmarks are read before the rewrite, because importing pages brings over page
                // content only, not the document's outline tree.
                IList<System.Collections.Generic.Dictionary<string, object>> list = SimpleBookmark.GetBookmark(reader);
                GetPDFFormart(reader, tmpFile, ref document, ref writer);
                // Outlines are set while the document is still open, before the finally block
                // closes it.
                writer.Outlines = list;
            }
            catch (IOException ex)
            {
                tgLog.logWrite(ex);
                err = TGErrorMsg.TG_FILE_WITHOUT_PERMISSION;
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            finally
            {
                //修复使用完pdfstamper没关闭的BUG。
                if (null != document && document.IsOpen())
                {
                    // Closing the document finishes the output file; the writer and then the
                    // reader are released after it.
                    document.Close();
                    document = null;
                }
                if (null != writer)
                {
                    writer.Close();
                    writer = null;
                }
                if (null != reader)
                {
                    reader.Close();
                }
                // The copy runs only after everything is closed, so the temporary file is complete
                // and the source is no longer held.
                if (TGErrorMsg.TG_OK.errorCode == err.errorCode)
                {
                    if (!TGUtils.FileCopy(tmpFile, filePath, false))
                    {
                        err = TGErrorMsg.TG_FILE_WITHOUT_PERMISSION;
                    }
                }
            }

            return err.errorCode;
        }
        /// <summary>
        /// Imports every page of reader into a new Document written to tmpFile, and gives each page
        /// its source size with rotation applied plus its crop box. The document and writer are
        /// handed back through the ref parameters so the caller can set outlines and close them;
        /// this method does not close them.
        /// </summary>
        private int GetPDFFormart(PdfReader reader, string tmpFile, ref Document document, ref PdfWriter writer)
        {
            //判断文档是不是加锁的，如果有加锁区域则说明没有签名
            if (0 < reader.AcroFields.Fields.Count)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
            }

            FileStream tmpPdf = new FileStream(tmpFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            //pdfstamper不能实现整合文档，只能写新的writer,但是用这种方式新生成的文档pagesize要重新设置
            int pageNum = 1;
            // The document is created with page 1's size. The loop still resets size and crop box
            // before every NewPage, page 1 included.
            document = new Document(reader.GetPageSizeWithRotation(pageNum));
            writer = PdfWriter.GetInstance(document, tmpPdf);
            writer.CropBoxSize = reader.GetCropBox(pageNum);
            document.Open();
            PdfContentByte cb = writer.DirectContent;
            int pageCount = reader.NumberOfPages;
            for (pageNum = 1; pageNum <= pageCount; pageNum++)
            {
                Rectangle psize = reader.GetPageSizeWithRotation(pageNum);
                document.SetPageSize(psize);
                // CropBoxSize is set before NewPage so it applies to the page being started.
                writer.CropBoxSize = reader.GetCropBox(pageNum);
                document.NewPage();
                PdfImportedPage page = writer.GetImportedPage(reader, pageNum);
                //按页面旋转角度导入页面内容
                if (90 == psize.Rotation)
                {
                    // Matrix (0, -1, 1, 0, 0, H) sends a source point (x, y) to (y, H - x). With H
                    // = 600, the source origin lands at (0, 600) and the source point (600, 0)
                    // lands at (0, 0).
                    cb.AddTemplate(page, 0, -1f, 1f, 0, 0, psize.Height);
                }
                else if (270 == psize.Rotation)
                {
                    // Matrix (0, 1, -1, 0, W, 0) sends (x, y) to (W - y, x). With W = 800, the
                    // source origin lands at (800, 0).
                    cb.AddTemplate(page, 0, 1f, -1f, 0, psize.Width, 0);
                }
                else if (180 == psize.Rotation)
                {
                    // Matrix (-1, 0, 0, -1, W, H) sends (x, y) to (W - x, H - y), which turns the
                    // page by 180 degrees inside a W by H box.
                    cb.AddTemplate(page, -1f, 0, 0, -1f, psize.Width, psize.Height);
                }
                else
                {
                    // Any other rotation value, 0 included, imports the page unchanged.
                    cb.AddTemplate(page, 1, 0, 0, 1, 0, 0);
                }
            }

            return 0;
        }

        /////////////////////////书签与xml之间的转换/////////////////////
        private string BookmarkToString(Dictionary<string, object> bm)
        {
            // Serializes one outline entry and its Kids recursively into nested XML fragments.
            // Title must exist, while Page, Action, Open and Kids are optional. Any failure, such
            // as a missing Title, turns the whole entry, children included, into an empty string,
            // which GetPDFBookmark then leaves out.
            string strBookmark = "";
            try
            {
                strBookmark += XmlUtil.GenNodeStr("Title", bm["Title"].ToString());
                if (bm.ContainsKey("Page"))
                    strBookmark += XmlUtil.GenNodeStr("Page", bm["Page"].ToString());
                if (bm.ContainsKey("Action"))
                    strBookmark += XmlUtil.GenNodeStr("Action", bm["Action"].ToString());
                if (bm.ContainsKey("Open"))
                    strBookmark += XmlUtil.GenNodeStr("Open", bm["Open"].ToString());
                if (bm.ContainsKey("Kids"))
                {
                    List<Dictionary<string, object>> kids = (List<Dictionary<string, object>>)bm["Kids"];
                    if (null != kids)
                    {
                        string strKids = "";
                        for (Int32 index = 0; index < kids.Count; index++)
                        {
                            string strKid = BookmarkToString(kids[index]);
                            strKids += XmlUtil.GenNodeStr("Kid", strKid, false);
                        }
                        strBookmark += XmlUtil.GenNodeStr("Kids", strKids, false);
                    }
                }

            }
            catch (Exception ex)
            {
                strBookmark = "";
                tgLog.logWrite(ex);
            }

            return strBookmark;
        }
        private Dictionary<string, object> StringToBookmark(XmlElement xmlBookmark)
        {
            // Builds an outline dictionary from one bookmark element. Title, Page and Action are
            // always added, even when their text is missing. Kids, with Open set to false, is
            // added only when at least one Kid exists. Returns null on failure, so ParseBookmark
            // skips the entry.
            Dictionary<string, object> bookmark = new Dictionary<string, object>();
            try
            {
                string tmpStr = XmlUtil.GetElementText(xmlBookmark, "Title");
                bookmark.Add("Title", tmpStr);

                tmpStr = XmlUtil.GetElementText(xmlBookmark, "Page");
                bookmark.Add("Page", tmpStr);

                tmpStr = XmlUtil.GetElementText(xmlBookmark, "Action");
                bookmark.Add("Action", tmpStr);

                XmlElement xmlKids = XmlUtil.GetElement(xmlBookmark, "Kids");
                XmlNodeList xmlKid = null;
                if (null != xmlKids)
                {
                    xmlKid = xmlKids.SelectNodes("Kid");
                }
                //由于本身是List结构，添加到kids里面好像去不掉bookmark本身，可能是一开始给的dictionary对象不对
                if (null != xmlKid)
                {
                    IList<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                    for (Int32 index = 0; index < xmlKid.Count; index++)
                    {
                        XmlElement subBookmarkXmlElement = (XmlElement)xmlKid.Item(index);
                        Dictionary<string, object> subBookmark = StringToBookmark(subBookmarkXmlElement);
                        list.Add(subBookmark);
                    }
                    if (0 < list.Count)
                    {
                        // Open false comes only with children, so a leaf entry never carries Open.
                        bookmark.Add("Open", "false");
                        bookmark.Add("Kids", list);
                    }
                }
            }
            catch (Exception ex)
            {
                bookmark = null;
                tgLog.logWrite(ex);
            }

            return bookmark;
        }

        /*方法名：TG_GetPDFBookmark
         * 参数说明：
         * filePath：文件存储路径
         * password：打开文档的密码，空则以’’填充
         * 返回值：xml字符串书签信息及错误码
         * 
         <?xml version="1.0" encoding="UTF-8"?>
         <ROOT>
            <Bookmark>
		        <Title value="阿萨德"/>
		        <Page value="2"/>
		        <Action value=""/>

		        <Kids>
			        <Kid>	
				        <Title value="空萨刚萨芬"/>
				        <Page value="4"/>
				        <Action value=""/>
			        </Kid>
			
			        <Kid>	
				        <Title value="qqqqqqqqqqqqqan萨芬"/>
				        <Page value="7"/>
				        <Action value=""/>
			        </Kid>
		        </Kids>
	        </Bookmark>
        
        </ROOT>
         */
        public string GetPDFBookmark(string filePath, string password)
        {
            // Returns the document outline as XML under GetPDFBookmarkRes, one bookmark node per
            // top-level entry with children nested inside. The code stays TG_NOT_FIND_BOOKMARK
            // when the outline is missing or empty. Otherwise it becomes TG_OK, even if some
            // entries could not be serialized.
            string xmlString = "";
            PdfReader pdfReader = null;
            ErrorMsgData err = TGErrorMsg.TG_NOT_FIND_BOOKMARK;
            XmlDocument xmlDoc = null;
            try
            {
                tgLog.logWrite("GetPDFBookmark filePath:", filePath);
                xmlDoc = XmlUtil.CreateXmlDoc("GetPDFBookmarkRes");
                pdfReader = GetPdfReader(filePath, password, TG_FILE_TYPE_PATH, false);
                IList<System.Collections.Generic.Dictionary<string, object>> list = SimpleBookmark.GetBookmark(pdfReader);
                for (Int32 index = 0; null != list && index < list.Count; index++)
                {
                    string strBookmark = BookmarkToString(list[index]);
                    if (!string.IsNullOrEmpty(strBookmark))
                    {
                        XmlUtil.AddNode(xmlDoc, "bookmark", strBookmark, true);
                    }
                }
                if (null != list && 0 < list.Count)
                {
                    err = TGErrorMsg.TG_OK;
                }
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            finally
            {
                try
                {
                    XmlUtil.XmlSetErrorMsg(xmlDoc, err);
                    xmlString = XmlUtil.GetXmlDocString(xmlDoc);
                    tgLog.logWrite("GetPDFLastSignature:", xmlString);

                    if (null != pdfReader)
                    {
                        pdfReader.Close();
                    }
                }
                catch (Exception ex)
                {
                    tgLog.logWrite(ex);
                }
            }

            return xmlString;
        }

        /// <summary>
        /// Parses the request XML and merges its bookmark elements into bookmarkList. Adding
        /// appends each entry at the top level. Deleting removes, for each entry, the first
        /// top-level bookmark with the same Title, and ignores titles that are absent. A null list
        /// is replaced by a new one, which is why it is passed by ref. After an add, an empty list
        /// is reported as TG_INVALID_VALUE; a delete may leave the list empty.
        /// </summary>
        private int ParseBookmark(string bookmark, bool isDelete, ref IList<Dictionary<string, object>> bookmarkList)
        {
            if (null == bookmarkList)
            {
                bookmarkList = new List<Dictionary<string, object>>();
            }
            XmlElement xmlBookmark = null;
            XmlDocument xmlDoc = new XmlDocument();
            // No resolver is set, so entities or DTDs referenced from the request are not fetched.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(bookmark);
            xmlBookmark = xmlDoc.DocumentElement;
            if (null == xmlBookmark)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
            }

            XmlNodeList listBookmark = XmlUtil.GetElementList(xmlBookmark, "bookmark");
            if (null == listBookmark)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
            }

            for (Int32 i = 0; i < listBookmark.Count; i++)
            {
                XmlElement bookmarkItem = (XmlElement)listBookmark.Item(i);
                Dictionary<string, object> bookmarkObj = StringToBookmark(bookmarkItem);
                if (null != bookmarkObj)
                {
                    if (isDelete)
                    {
                        int itemIndex = -1;
                        for (Int32 bIndex = 0; bIndex < bookmarkList.Count; bIndex++)
                        {
                            Dictionary<string, object> existingBookmark = bookmarkList[bIndex];
                            // Only top-level titles are compared, so a child bookmark cannot be
                            // removed on its own, and matching uses the Title text alone.
                            if (existingBookmark["Title"].ToString().CompareTo(bookmarkObj["Title"].ToString()) == 0)
                            {
                                itemIndex = bIndex;
                                break;
                            }
                        }
                        if (-1 != itemIndex)
                        {
                            bookmarkList.RemoveAt(itemIndex);
                        }

                    }
                    else
                    {
                        bookmarkList.Add(bookmarkObj);
                    }
                }
            }

            if (0 == bookmarkList.Count && !isDelete)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
            }

            return 0;
        }
        /*方法名：TG_AddPDFBookmark
         * 参数说明：
         * filePath：文件存储路径
         * password：打开文档的密码，空则以’’填充
         * bookmark：xml字符串书签信息
         * 返回值：int类型
         * 返回值：ErrorCode表示错误码，ERROR_OK表示无错误；
         * 
         <?xml version="1.0" encoding="UTF-8"?>
         <ROOT>
            <Bookmark>
		        <Title value="阿萨德"/>
		        <Page value="2"/>
		        <Action value=""/>

		        <Kids>
			        <Kid>	
				        <Title value="空萨刚萨芬"/>
				        <Page value="4"/>
				        <Action value=""/>
			        </Kid>
			
			        <Kid>	
				        <Title value="qqqqqqqqqqqqqan萨芬"/>
				        <Page value="7"/>
				        <Action value=""/>
			        </Kid>
		        </Kids>
	        </Bookmark>
        
        </ROOT>
         */
        public int AddPDFBookmark(string filePath, string password, string bookmark)
        {
            // Adds the requested bookmarks to filePath in place. The current outline is read,
            // merged through ParseBookmark, and written together with the pages into a temporary
            // file. That file is copied over the original only when everything succeeded. As with
            // PdfFormart, a document with any form field, signature fields included, is refused.
            ErrorMsgData err = TGErrorMsg.TG_OK;
            PdfReader pdfReader = null;
            Document document = null;
            PdfWriter writer = null;
            string tmpFile = null;
            try
            {
                TGUtils.CheckFileWritePower(filePath, true, false);
                tmpFile = TGUtils.GenTempFile();

                pdfReader = GetPdfReader(filePath, password);
                //1.读出bookmark
                IList<System.Collections.Generic.Dictionary<string, object>> list = SimpleBookmark.GetBookmark(pdfReader);
                // ParseBookmark runs before the rewrite, so an invalid request fails without
                // touching filePath.
                ParseBookmark(bookmark, false, ref list);
                //2.只整理文档
                GetPDFFormart(pdfReader, tmpFile, ref document, ref writer);
                //3.写bookmark
                writer.Outlines = list;
            }
            catch (IOException ex)
            {
                tgLog.logWrite(ex);
                err = TGErrorMsg.TG_FILE_WITHOUT_PERMISSION;
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            finally
            {
                //修复使用完pdfstamper没关闭的BUG。
                if (null != document && document.IsOpen())
                {
                    document.Close();
                    document = null;
                }
                if (null != writer)
                {
                    writer.Close();
                    writer = null;
                }
                if (null != pdfReader)
                {
                    pdfReader.Close();
                }
                // The temporary file replaces the original only on success; on failure, filePath
                // is left as it was.
                if (TGErrorMsg.TG_OK.errorCode == err.errorCode)
                {
                    if (!TGUtils.FileCopy(tmpFile, filePath, false))
                    {
                        err = TGErrorMsg.TG_FILE_WITHOUT_PERMISSION;
                    }
                }
            }

            return err.errorCode;
        }

        /*方法名：TG_DelPDFBookmark
         * 参数说明：
         * filePath：文件存储路径
         * password：打开文档的密码，空则以’’填充
         * bookmark：xml字符串书签信息
         * 返回值：int类型
         * 返回值：ErrorCode表示错误码，ERROR_OK表示无错误；
         * 
         <?xml version="1.0" encoding="UTF-8"?>
         <ROOT>
            <Bookmark>
		        <Title value="阿萨德"/>
		        <Page value="2"/>
		        <Action value=""/>

		        <Kids>
			        <Kid>	
				        <Title value="空萨刚萨芬"/>
				        <Page value="4"/>
				        <Action value=""/>
			        </Kid>
			
			        <Kid>	
				        <Title value="qqqqqqqqqqqqqan萨芬"/>
				        <Page value="7"/>
				        <Action value=""/>
			        </Kid>
		        </Kids>
	        </Bookmark>
        
        </ROOT>
         */
        public int DeletePDFBookmark(string filePath, string password, string bookmark)
        {
            // Removes requested bookmarks by Title from filePath in place, with the same read,
            // merge, rewrite and copy steps as AddPDFBookmark but with ParseBookmark in delete
            // mode. Removing every bookmark is allowed.
            ErrorMsgData err = TGErrorMsg.TG_OK;
            PdfReader pdfReader = null;
            Document document = null;
            PdfWriter writer = null;
            string tmpFile = null;
            try
            {
                TGUtils.CheckFileWritePower(filePath, true, false);
                tmpFile = TGUtils.GenTempFile();

                pdfReader = GetPdfReader(filePath, password);
                //1.读出bookmark
                IList<System.Collections.Generic.Dictionary<string, object>> list = SimpleBookmark.GetBookmark(pdfReader);
                // Delete mode accepts an emptied list and ignores titles that are not found.
                ParseBookmark(bookmark, true, ref list);
                //2.只整理文档
                GetPDFFormart(pdfReader, tmpFile, ref document, ref writer);
                //3.写bookmark
                writer.Outlines = list;
            }
            catch (IOException ex)
            {
                tgLog.logWrite(ex);
                err = TGErrorMsg.TG_FILE_WITHOUT_PERMISSION;
            }
            catch (Exception ex)
            {
                err = TGErrorMsg.GetErrorMsg(ex);
            }
            finally
            {
                //修复使用完document没关闭的BUG。
                if (null != document && document.IsOpen())
                {
                    document.Close();
                    document = null;
                }
                if (null != writer)
                {
                    writer.Close();
                    writer = null;
                }
                if (null != pdfReader)
                {
                    pdfReader.Close();
                }
                if (TGErrorMsg.TG_OK.errorCode == err.errorCode)
                {
                    if (!TGUtils.FileCopy(tmpFile, filePath, false))
                    {
                        err = TGErrorMsg.TG_FILE_WITHOUT_PERMISSION;
                    }
                }
            }

            return err.errorCode;
        }

    }
}
