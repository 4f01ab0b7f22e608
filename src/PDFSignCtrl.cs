/*
 * Builds a digitally signed PDF in separate steps, so that the private-key signature can be made
 * outside this class. SetSignatureInfo parses the signing parameters and builds a PdfStamper that
 * writes to a temporary file. That stamper reserves a /Contents slot and places one or more seal
 * widgets, by single page, copies across pages, cross-page slices or keyword positions.
 * GetFileContentHash digests the byte range, or the PKCS#7 signed attributes built from that
 * digest, for an outside signer. AddSignData pads the returned signature into the reserved slot,
 * and SavePDFFile copies the temporary file to the target. m_CurrentStep enforces that order, and
 * a static cache keeps the placement of the first seal so it can be restored onto the main
 * signature appearance.
 */
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;

namespace CaltaLio
{
    /// <summary>
    /// Holds one signing session over a PdfReader supplied by the caller. Close and the finalizer
    /// close that reader, so the caller must not go on using it afterwards.
    /// </summary>
    class PDFSignCtrl
    {
        /// <summary>
        /// Target path used by SavePDFFile when it is given no path, and returned unchanged by
        /// GetFilePath.
        /// </summary>
        private string m_PDFFilePath = "";
        private PdfReader m_PDFReader;
        /// <summary>
        /// Temporary file stream that receives the stamper output. SavePDFFile reads its Name to
        /// find the file to copy. A null value makes GetFileContentHash build the stamper again.
        /// </summary>
        private Stream m_StreamOutput;
        private PdfStamper m_PdfStamper;

        /// <summary>
        /// Parsed signing parameters. SetSignatureInfo sets this back to null when parsing or
        /// stamper creation fails.
        /// </summary>
        private TGSignatureInfo m_SignatureInfo;
        /// <summary>
        /// Its presence adds extra space to EstimatedSize. That value must be the same when the
        /// slot is reserved and when it is filled, so the client must not change between steps.
        /// </summary>
        private ITSAClient m_TsaClient;
        /// <summary>
        /// When true, a failure while encoding the PKCS#7 with a timestamp is rethrown. When false,
        /// AddSignData encodes again without a timestamp.
        /// </summary>
        private bool m_isTsaForce;
        /// <summary>
        /// Chosen in GetFileContentHash and reused in AddSignData to look up the algorithm name
        /// given to SetExternalDigest.
        /// </summary>
        private string m_HashOid = "";
        private string m_HashInfB64 = "";
        private DateTime m_cal = DateTime.Now;
        /// <summary>
        /// Created in GetFileContentHash only in PKCS#7 mode. AddSignData reuses the same object,
        /// so the external signature is attached to the signer whose attributes were returned for
        /// signing.
        /// </summary>
        private PdfPKCS7 m_PdfPkcs7;
        /// <summary>
        /// crlBytes and ocsp are never assigned here, so both PKCS#7 calls pass null for them.
        /// </summary>
        private ICollection<byte[]> crlBytes = null;
        private byte[] ocsp = null;
        /// <summary>
        /// Digest of the document byte range from step 2. AddSignData feeds it to GetEncodedPKCS7
        /// again, so it must not change between the two steps.
        /// </summary>
        private byte[] hash = null;
        /// <summary>
        /// Never assigned in this class, so the enum's default value is passed as the signature
        /// standard in both PKCS#7 calls.
        /// </summary>
        private CryptoStandard sigtype;

        /// <summary>
        /// Pairs a widget field with its page so it can be added to the document later. The field
        /// is a reference, so changing a copy of the struct during iteration still changes the
        /// shared field object.
        /// </summary>
        private struct TGPdfFormField
        {
            public int pageNum;
            public PdfFormField field;
        };
        /// <summary>
        /// Filled only when IsRealSign is set, and emptied at the start of each placement mode
        /// except single page. AddPdfFormFieldList does not clear it.
        /// </summary>
        private List<TGPdfFormField> tgPdfFormFieldList = new List<TGPdfFormField>();
        /// <summary>
        /// Starts at 0, meaning no step has run. Each public method checks it against the constants
        /// below before it does any work.
        /// </summary>
        private int m_CurrentStep;
        /// <summary>
        /// Steps 1 and 2 can each be repeated until the next step begins. Step 3 is set as soon as
        /// AddSignData starts, which blocks a second attempt even after a failure. Step 4 is set
        /// only on success, and SavePDFFile requires it.
        /// </summary>
        private const int STEP_1_SetSignatureInfo = 1;
        private const int STEP_2_GetFileContentHash = 2;
        private const int STEP_3_AddSignData = 3;
        private const int STEP_3_AddSignDataSuccess = 4;
        /// <summary>
        /// Appended to the base field name for SM2 signatures, before any per-entry or per-page
        /// suffix is added.
        /// </summary>
        private const string SM2_FIELD_NAME = "_SM2";
        /// <summary>
        /// Per-page suffixes that SetSignatureField adds to names of widgets that are not single:
        /// RQF_FIELD_NAME when IsRealSign is set, otherwise QF_FIELD_NAME, each followed by the
        /// page number.
        /// </summary>
        public const string QF_FIELD_NAME = "_QF_";
        public const string RQF_FIELD_NAME = "_R_QF_";
        /// <summary>
        /// Added with the entry index when SignList has more than one entry, and with the position
        /// index for keyword placements.
        /// </summary>
        public const string RMUL_FIELD_NAME = "_RMUL_";
        /// <summary>
        /// Records where the first seal was placed: the rectangle, page, field name and image.
        /// CreateSignStamper uses it to put the main appearance back after later entries have
        /// changed it.
        /// </summary>
        private class Mul_Sign_First_Cache_Data
        {
            public Mul_Sign_First_Cache_Data(Rectangle ar, int pageS, string fieldN, Image sealImg)
            {
                area = ar;
                pageStart = pageS;
                fieldName = fieldN;
                sealImage = sealImg;
            }
            public Rectangle area;
            public int pageStart;
            public string fieldName;
            public Image sealImage;
        };

        /// <summary>
        /// Static, so it is shared by every instance in the process. Each first placement
        /// overwrites it, and nothing here ever resets it to null.
        /// </summary>
        private static Mul_Sign_First_Cache_Data qfCacheData = null;

        /// <summary>
        /// 是否真实签章到PDF,还是只是显示形式
        /// </summary>
        /// <param name="field"></param>
        /// <param name="pageNum"></param>
        private void AddPdfFormField(PdfFormField field, int pageNum) {
            // With IsRealSign, fields are queued and added only once the final signature reference
            // exists. Otherwise each field becomes an annotation right away, keeping the /V it
            // already carries.
            if (m_SignatureInfo.IsRealSign)
            {
                TGPdfFormField tgField = new TGPdfFormField();
                tgField.pageNum = pageNum;
                tgField.field = field;
                this.tgPdfFormFieldList.Add(tgField);
            } else {
                m_PdfStamper.AddAnnotation(field, pageNum);
            }
        }
        /// <summary>
        /// 如果是真实签章到PDF，则要把这个List中的同一个实例加到PDF中
        /// </summary>
        /// <param name="refSig"></param>
        private void AddPdfFormFieldList(PdfIndirectReference refSig) {
            // Runs before PreClose. It points every queued widget's /V at refSig, the reference
            // that also becomes sap.RefSig, so every copy shares the one signature dictionary that
            // is written out.
            if (m_SignatureInfo.IsRealSign)
            {
                foreach (TGPdfFormField tgField in tgPdfFormFieldList)
                {
                    tgField.field.Put(PdfName.V, refSig);
                    m_PdfStamper.AddAnnotation(tgField.field, tgField.pageNum);
                }
            }
        }
        /// <summary>
        /// 计算签章需要的空间大小
        /// </summary>
        /// <returns></returns>
        private int EstimatedSize() {
            // Bytes reserved for the encoded signature. For example, a signature info string of
            // 1000 characters with no TSA gives 8192 + 1000 = 9192. With a TSA client it gives
            // 13384.
            int ret = 8192+m_SignatureInfo.signatureInfo.Length;
            if ( null != m_TsaClient )
            {
                ret += 4192;
            }
            return ret;
        }
        /// <summary>
        /// Order matters here. The stamper must exist before the fields are created, the main
        /// appearance is restored before the dictionary is built, and the queued fields get /V
        /// before PreClose fixes the byte range. Returns 0 unless an exception is thrown.
        /// </summary>
        private int CreateSignStamper() {
            int ret = 0;
            // 创建输出流
            m_StreamOutput = TGUtils.CreateFileStream(null);

            // PdfStamper会复制输出流到新输出流，不能改变已有的PDF文件，所以要创建PdfStamper临时文件
            string newOutIPath = TGUtils.GenTempFile();
            // 是否要创建新的PDF，而不是对原始PDF的修改。
            bool createNewPdf = !m_PDFReader.IsRebuilt();
            // The '\0' version argument keeps the original PDF version. The last argument is the
            // append flag, so an incremental update is written only when the reader did not have
            // to rebuild the file's cross-reference data.
            m_PdfStamper = PdfStamper.CreateSignature(m_PDFReader, m_StreamOutput, '\0', newOutIPath, createNewPdf);
            // 设置签章信息在PDF中的信息
            PdfSignatureAppearance sap = m_PdfStamper.SignatureAppearance;

            // Base name that CreateSignField extends with the SM2, entry-index and page suffixes.
            string fieldName = sap.FieldName;
            if (m_SignatureInfo.IsSM2)
            {
                fieldName += SM2_FIELD_NAME;
            }
            // Entry 0 sets up the main signature appearance and caches it. Every later entry only
            // adds extra widget fields.
            for (int i = 0; i < m_SignatureInfo.SignList.Count; i++)
            {
                CreateSignField(sap, i, fieldName);
            }


            // Later entries reset the shared appearance while they build their widgets, so the
            // cached first placement is applied again. The exception is a single single-page
            // entry, which made no such change.
            if (qfCacheData != null)
            {
                if (1 < m_SignatureInfo.SignList.Count || m_SignatureInfo.SignList[0].signType != SignTypeEnum._single_page)
                {
                    Rectangle vRect = qfCacheData.area;
                    sap.SetVisibleSignature(vRect, qfCacheData.pageStart, qfCacheData.fieldName);
                    sap.SignatureGraphic = qfCacheData.sealImage;
                    sap.SignatureGraphic.SetAbsolutePosition(vRect.Left, vRect.Bottom);
                    sap.SignatureGraphicGState = m_SignatureInfo.SealGState;
                }
            }
            // Chooses the /Filter and /SubFilter. GuoBan seals pick one of two pairs according to
            // TGConfig.IsUseGMSM2Seal. All other signatures use the standard detached PKCS#7
            // subfilter.
            PdfSignature dic = null;
            PdfName pdfSubfFileter = null;
            if (m_SignatureInfo.IsGuoBanSeal)
            {
                if (1 == TGConfig.IsUseGMSM2Seal)
                {
                    dic = new PdfSignature(PdfName.GM_PKILITE, PdfName.GM_SM2SEAL);
                }
                else
                {
                    dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.TG_GB_DETACHED);
                }
            }
            else
            {
                pdfSubfFileter = PdfName.ADBE_PKCS7_DETACHED;
                dic = new PdfSignature(PdfName.ADOBE_PPKMS, pdfSubfFileter);
            }
            dic.Date = new PdfDate(sap.SignDate);
            // The signer /Name is set only when there is exactly one seal entry, taken from that
            // seal's property name.
            if (m_SignatureInfo.SignList.Count == 1)
            {
                dic.Name = m_SignatureInfo.SignList[0].sealData.SealInfo.Property.Name;
            }

            // Reason and Contact were filled by SetSignAppearance from Sid and the encoded info
            // XML. Location is copied only if it was set somewhere else.
            String reason = sap.Reason;
            if (reason != null)
            {
                dic.Reason = reason;
            }
            String location = sap.Location;
            if (location != null)
            {
                dic.Location = location;
            }
            String contact = sap.Contact;
            if (contact != null)
            {
                dic.Contact = contact;
            }

            sap.CryptoDictionary = dic;

            // PreClose needs the size of the /Contents value in characters. It is written as hex,
            // so each byte takes two characters, plus two delimiters. For example, 9192 bytes
            // gives 18386.
            Dictionary<PdfName, int> exc = new Dictionary<PdfName, int>();
            int estSize = EstimatedSize();
            exc[PdfName.CONTENTS] = estSize * 2 + 2;
            
            //false，不会设置acroFieldName对应Annotation的/AP(Dictionary类型,包含/N /R /D等)
            sap.Acro6Layers = false;
            // One indirect reference is allocated for the signature dictionary and shared by the
            // appearance and every queued widget.
            PdfIndirectReference refSig = m_PdfStamper.Writer.PdfIndirectReference;
            sap.RefSig = refSig;
            this.AddPdfFormFieldList(refSig);
            sap.PreClose(exc);
            //true，会设置acroFieldName对应Annotation的外观，PreClose中会调用CreateAppearance，与之相同（不同进程看不同cache时，CreateAppearance会让文件更大）
            sap.Acro6Layers = true;

            return ret;
        }

        /// <summary>
        /// 修复页面区域坐标，以实现显示区域标示与实际打印区域对应
        /// </summary>
        /// <returns></returns>
        private void GetPageVisibleRectAndFixArea(Rectangle cropBoxRect, Rectangle pageRect, int rotation, ref Rectangle visibleRect, ref Rectangle area) {
            // Turns the crop box and page rotation into shifts for both rectangles, so the seal
            // area and the visible region are both given in the same coordinates as the printed
            // page. Any exception is logged and swallowed, which leaves both rectangles only
            // partly adjusted.
            try
            {
                // Margins of the crop box inside the media box. For example, a crop box at (20,30)
                // of size 560x740 on a 600x842 page gives LB=20, RB=20, DB=30 and UB=72.
                float LB = cropBoxRect.Left;  // 可见区域距离原始页面左边界x1磅
                float RB = pageRect.Width - cropBoxRect.Width - LB;  // 可见区域距离原始页面右边界x1磅 X1+X2+可见区域WIDTH=原始页面WIDTH
                float DB = cropBoxRect.Bottom;  
                float UB = pageRect.Height - cropBoxRect.Height - DB;
                // When the two boxes differ, the visible rectangle becomes their intersection.
                if (!cropBoxRect.Equals(pageRect))
                {
                    visibleRect.Left = Math.Max(cropBoxRect.Left, pageRect.Left);
                    visibleRect.Bottom = Math.Max(cropBoxRect.Bottom, pageRect.Bottom);
                    visibleRect.Right = Math.Min(cropBoxRect.Right, pageRect.Right);
                    visibleRect.Top = Math.Min(cropBoxRect.Top, pageRect.Top);
                }
                // Rotate is applied once for each quarter turn of the page, so the visible
                // rectangle takes the rotated orientation. For example, 270 causes three calls.
                for (int i = rotation; i > 0; i -= 90)
                {
                    visibleRect = visibleRect.Rotate();
                }

                // Picks which margin now lies to the left and which lies below after rotation.
                // With no rotation these are LB and DB, so in the example above the area moves 20
                // right and 30 up.
                float leftOfst = LB;
                float bottomOfst = DB;
                switch (rotation)
                {
                    case 90:
                        {
                            leftOfst = DB;
                            bottomOfst = RB;
                        }
                        break;
                    case 180:
                        {
                            leftOfst = RB;
                            bottomOfst = UB;
                        }
                        break;
                    case 270:
                        {
                            leftOfst = UB;
                            bottomOfst = LB;
                        }
                        break;
                    default:
                        break;
                }
                // Negative margins, from a crop box that reaches past the media box, are treated
                // as 0, so the area is never moved left or down.
                area.Left += Math.Max(leftOfst, 0);
                area.Right += Math.Max(leftOfst, 0);
                area.Bottom += Math.Max(bottomOfst, 0);
                area.Top += Math.Max(bottomOfst, 0);

                // The visible rectangle gets its own shift. It stays at 0 for an unrotated page
                // because the crop box coordinates are already absolute.
                float leftOfstPDF = 0;
                float topOfstPDF = 0;
                switch (rotation)
                {
                    case 90:
                        leftOfstPDF = 0;
                        topOfstPDF = RB;
                        break;
                    case 180:
                        leftOfstPDF = RB;
                        topOfstPDF = UB;
                        break;
                    case 270:
                        leftOfstPDF = UB;
                        topOfstPDF = 0;
                        break;
                    default:
                        break;
                }
                
                visibleRect.Left += leftOfstPDF;
                visibleRect.Right += leftOfstPDF;
                visibleRect.Bottom += topOfstPDF;
                visibleRect.Top += topOfstPDF;
            }catch(Exception e){
                tgLog.logWrite(e);
            }
        }
        /// <summary>
        /// 检查位置是否OK，如果设置签章移动到PDF页的位置，则修正
        /// </summary>
        /// <param name="area"></param>
        /// <param name="reader"></param>
        /// <param name="pageNum">当前页码</param>
        /// <returns></returns>
        private Rectangle CheckAndUpdateSignPos(Rectangle area, PdfReader reader, int pageNum) {
            // Returns a possibly moved copy of area, the same size as the original, and leaves the
            // caller's rectangle untouched. The check runs only when IsSignInPage is not 0 or
            // CheckSignArea is 1. Otherwise the returned copy equals the input.
            bool checkPass = true;
            ErrorMsgData nErrCode = TGErrorMsg.TG_OK;
            Rectangle visibleRect = null;
            Rectangle ret = new Rectangle(area);
            area = new Rectangle(area); // 在副本上修正，调用者的区域（多页盖章各页共用）保持不变
            try {
                // Apart from the 2-point tolerance, the two switches differ only after the checks:
                // any failed check raises an error when CheckSignArea is 1, while IsSignInPage
                // alone just moves the seal.
                if (TGConfig.IsSignInPage!=0 || 1 == m_SignatureInfo.CheckSignArea)
                {
                    Rectangle cropBoxRect = reader.GetCropBox(pageNum);
                    Rectangle pageRect = reader.GetPageSize(pageNum);
                    // A missing crop box, or one narrower or shorter than 10 points, is replaced
                    // by the media box.
                    if (null == cropBoxRect || cropBoxRect.Width < 10 || cropBoxRect.Height < 10)
                    {
                        cropBoxRect = pageRect;
                    }
                    int rotation = reader.GetPageRotation(pageNum);
                    visibleRect = new Rectangle(cropBoxRect);
                    GetPageVisibleRectAndFixArea(cropBoxRect, pageRect, rotation, ref visibleRect, ref area);// 判断cropBoxRect与pageRect是否相同，判断rotation决定坐标变换，才能确保打印时，签章出现正确位置

                    // partOut is how far the area is moved back inside. overFlow is the tolerance
                    // in points: 2 in strict mode, 0 otherwise.
                    float partOut = 0f; // 允许缩进的距离
                    float overFlow = 0f;
                    if (1 == m_SignatureInfo.CheckSignArea)
                    {
                        overFlow = 2f;
                    }
                    // A seal larger than the visible region cannot be moved inside it. If
                    // ThrowErrMsg throws here, the catch below logs the error, and it is raised
                    // again after the catch only in strict mode.
                    if (visibleRect.Width < area.Width + overFlow * 2 || visibleRect.Height < area.Height + overFlow * 2)
                    {
                        checkPass = false;
                        nErrCode = TGErrorMsg.TG_ZJST_7109;
                        TGErrorMsg.ThrowErrMsg(nErrCode);
                    }
                    // Example: visible left 20 and area 10..110 in lenient mode gives partOut 10,
                    // so the area becomes 20..120, but only if 120 still fits within the visible
                    // right edge. Otherwise the area is left where it was.
                    if (area.Left + overFlow < visibleRect.Left)
                    {
                        checkPass = false;
                        partOut = visibleRect.Left - area.Left;
                        if (area.Right + partOut <= visibleRect.Right)
                        {
                            area.Left += partOut;
                            area.Right += partOut;
                        }
                    }
                    else if (area.Right - overFlow > visibleRect.Right)
                    {
                        checkPass = false;
                        partOut = visibleRect.Right - area.Right;
                        if (area.Left + partOut >= visibleRect.Left)
                        {
                            area.Left += partOut;
                            area.Right += partOut;
                        }
                    }
                    // Same rule vertically. Only one of bottom or top is corrected, because the
                    // else branch is tried only when the bottom edge is inside.
                    if (area.Bottom + overFlow < visibleRect.Bottom)
                    {
                        checkPass = false;
                        partOut = visibleRect.Bottom - area.Bottom;
                        if (area.Top + partOut <= visibleRect.Top)
                        {
                            area.Top += partOut;
                            area.Bottom += partOut;
                        }
                    }
                    else if (area.Top - overFlow > visibleRect.Top)
                    {
                        checkPass = false;
                        partOut = visibleRect.Top - area.Top;
                        if (area.Bottom + partOut >= visibleRect.Bottom)
                        {
                            area.Top += partOut;
                            area.Bottom += partOut;
                        }
                    }

                    // The returned rectangle includes the crop-box shift from
                    // GetPageVisibleRectAndFixArea even when no edge check failed.
                    ret = area;
                }else{
                    tgLog.logWrite("TGConfig.IsSignInPage == 0");
                }
            } catch (Exception e) {
                tgLog.logWrite(e);
            }
            // In strict mode any failed check is fatal, even one that was corrected by moving the
            // seal. If no size error was recorded, the generic out-of-page error is used.
            if ( !checkPass && 1 == m_SignatureInfo.CheckSignArea )
            {
                tgLog.logWrite("pageNum: ", pageNum.ToString(),
                                           "\r\narea: ", area.Left.ToString(), ",", area.Right.ToString(), ",", area.Bottom.ToString(), ",", area.Top.ToString(),
                                           "\r\nvisibleRect: ", visibleRect.Left.ToString(), ",", visibleRect.Right.ToString(), ",", visibleRect.Bottom.ToString(), ",", visibleRect.Top.ToString());
                if (nErrCode.errorCode == TGErrorMsg.TG_OK.errorCode)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_POS_OUTOFPAGE);
                }
                else
                {
                    TGErrorMsg.ThrowErrMsg(nErrCode);
                }
            }
            return ret;
        }

        /// <summary>
        /// 创建签章域，并设置在PDF文档中的所在页、位置、大小、外观等信息
        /// </summary>
        /// <param name="sigApp"></param>
        /// <param name="index"></param>
        /// <param name="fieldName"></param>
        private void CreateSignField(PdfSignatureAppearance sigApp, int index, string fieldName)  {
            // Adds this entry's own name suffix when there are several entries, so widget names
            // stay distinct between entries.
            if (m_SignatureInfo.SignList.Count > 1)
            {
                fieldName += RMUL_FIELD_NAME + index.ToString();
            }
            TGSignListData signListData = m_SignatureInfo.SignList[index];
            Image sealImage = m_SignatureInfo.GetSealImage(signListData);
            if (null == sealImage)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_SEAL_PIC_ERR);
            }
            Rectangle area = null;
            int pageNum = 0;
            int[] pageNums = null;
            // For entry 0 the first page is already covered by the main appearance, so the helpers
            // start at position 1. Later entries start at 0 and add a widget for every page.
            int idx = 1;
            if (0 < index)
            {
                idx = 0;
            }
            switch (signListData.signType)
            {
                case SignTypeEnum._single_page:
                    {
                        // posPage holds one page number, which must lie between 1 and the page
                        // count.
                        pageNum = Convert.ToInt32(signListData.posPage);
                        if (pageNum < 1 || pageNum > m_PDFReader.NumberOfPages)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_PAGEINF_ERR);
                        }
                        area = m_SignatureInfo.GetSealArea(signListData, 0, 0, 0);
                        area = TGSignatureInfo.CovertSealArea(m_PDFReader, pageNum, area, false);
                        if (null == area)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_AREA_ERR);
                        }
                        // Only entry 0 is checked against page bounds here. A later single-page
                        // entry is placed at its converted area without adjustment.
                        if (0 == index)
                        {
                            area = CheckAndUpdateSignPos(area, m_PDFReader, pageNum);
                            sigApp.SetVisibleSignature(area, pageNum, fieldName);
                            SetSignAppearance(sigApp, pageNum, m_SignatureInfo.X509Cert, area, sealImage);
                            qfCacheData = new Mul_Sign_First_Cache_Data(area, pageNum, fieldName, sealImage);
                        }
                        else
                        {
                            SetSignAppearanceMutiSign(sigApp, pageNum, area, sealImage, fieldName);
                        }
                    }
                    break;
                case SignTypeEnum._multi_page:
                    {
                        // GetPageNums resolves the page list. An empty or null result is treated
                        // as a page error.
                        pageNums = TGSignatureInfo.GetPageNums(m_PDFReader.NumberOfPages, signListData.posPage, m_SignatureInfo.CheckSignArea);
                        if (null == pageNums || pageNums.Length == 0)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_PAGEINF_ERR);
                        }
                        pageNum = pageNums[0];
                        float leftOffset = 0;
                        // With IsTopLeft, the page height is passed to GetSealArea, or the page
                        // width when the page is rotated 90 or 270.
                        if (1 == m_SignatureInfo.IsTopLeft)
                        {
                            Rectangle pageRect = m_PDFReader.GetPageSize(pageNum);
                            int rotation = m_PDFReader.GetPageRotation(pageNum);
                            if (rotation % 180 == 90)
                            {
                                leftOffset = pageRect.Width;
                            }
                            else
                            {
                                leftOffset = pageRect.Height;
                            }
                        }
                        area = m_SignatureInfo.GetSealArea(signListData, 0, 0, leftOffset);
                        area = TGSignatureInfo.CovertSealArea(m_PDFReader, pageNum, area, false);
                        if (null == area)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_AREA_ERR);
                        }
                        if (0 == index)
                        {
                            // The checked rectangle is used only for the main appearance.
                            // SetSignAppearanceMuti gets the unchecked area and checks each page
                            // itself.
                            Rectangle firstArea = CheckAndUpdateSignPos(area, m_PDFReader, pageNum);
                            sigApp.SetVisibleSignature(firstArea, pageNum, fieldName);
                            SetSignAppearance(sigApp, pageNum, m_SignatureInfo.X509Cert, firstArea, sealImage);

                            // Discards any widgets queued by an earlier SetSignatureInfo call on
                            // this instance before this entry adds its own.
                            this.tgPdfFormFieldList.Clear();

                            qfCacheData = new Mul_Sign_First_Cache_Data(firstArea, pageNum, fieldName, sealImage);
                        }
                        SetSignAppearanceMuti(sigApp, pageNums, area, sealImage, fieldName, idx, signListData);
                    }
                    break;
                case SignTypeEnum._qifeng_page:
                    {
                        pageNums = TGSignatureInfo.GetPageNums(m_PDFReader.NumberOfPages, signListData.posPage, m_SignatureInfo.CheckSignArea);
                        if (null == pageNums || pageNums.Length == 0)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_PAGEINF_ERR);
                        }
                        pageNum = pageNums[0];
                        // GetQFSealNum splits the pages into groups. A zero count or a zero group
                        // size, for example with no pages, is treated as a page error.
                        int realSealCount = 0;
                        int realPerSealNum = 0;
                        int lastPerSealNum = 0;
                        GetQFSealNum(pageNums.Length, ref realSealCount, ref realPerSealNum, ref lastPerSealNum);
                        if (realSealCount == 0 || realPerSealNum == 0)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_PAGEINF_ERR);
                        }
                        signListData.picB64 = "";
                        List<Image> sealImages = m_SignatureInfo.GetSealImage(realPerSealNum, signListData);
                        if (null == sealImages)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_SEAL_PIC_ERR);
                        }
                        // The image list holds realPerSealNum slices for the full groups, followed
                        // by lastPerSealNum slices for the last group when there is more than one
                        // group. SetSignAppearanceQF depends on that layout.
                        if (realSealCount > 1)
                        {
                            List<Image> sealImages2 = m_SignatureInfo.GetSealImage(lastPerSealNum, signListData);
                            if (null != sealImages2)
                            {
                                sealImages.AddRange(sealImages2);
                            }
                        }
                        // The area depends on the number of slices in the group. For the first
                        // page it is computed from the full group size.
                        area = m_SignatureInfo.GetSealArea(m_PDFReader, pageNum, realPerSealNum, signListData);
                        area = TGSignatureInfo.CovertSealArea(m_PDFReader, pageNum, area, false);
                        if (null == area)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_AREA_ERR);
                        }
                        if (0 == index)
                        {
                            area = CheckAndUpdateSignPos(area, m_PDFReader, pageNum);
                            sigApp.SetVisibleSignature(area, pageNum, fieldName);
                            SetSignAppearance(sigApp, pageNum, m_SignatureInfo.X509Cert, area, sealImages[0]);

                            this.tgPdfFormFieldList.Clear();

                            qfCacheData = new Mul_Sign_First_Cache_Data(area, pageNum, fieldName, sealImages[0]);
                        }
                        SetSignAppearanceQF(sigApp, pageNums, sealImages, realSealCount, realPerSealNum, lastPerSealNum, signListData, fieldName, idx);
                    }
                    break;
                case SignTypeEnum._keyword_page:
                    {
                        List<AcroFields.FieldPosition> fieldPosList = m_SignatureInfo.GetSealFieldPos(m_PDFReader, signListData);
                        if (fieldPosList.Count == 0)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_PAGEINF_ERR);
                        }
                        pageNum = fieldPosList[0].page;
                        area = fieldPosList[0].position;
                        if (null == area)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_AREA_ERR);
                        }
                        // Keyword positions come straight from the field position lookup and are
                        // not run through CheckAndUpdateSignPos.
                        if (0 == index)
                        {
                            sigApp.SetVisibleSignature(area, pageNum, fieldName);
                            SetSignAppearance(sigApp, pageNum, m_SignatureInfo.X509Cert, area, sealImage);

                            this.tgPdfFormFieldList.Clear();

                            qfCacheData = new Mul_Sign_First_Cache_Data(area, pageNum, fieldName, sealImage);
                        }
                        SetSignAppearanceKeyWord(sigApp, fieldPosList, sealImage, fieldName, idx);
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// 单个盖章
        /// </summary>
        /// <param name="sap"></param>
        /// <param name="pageStart"></param>
        /// <param name="cert"></param>
        /// <param name="area"></param>
        /// <param name="sealImage"></param>
        private void SetSignAppearance(PdfSignatureAppearance sap, int pageStart, Org.BouncyCastle.X509.X509Certificate cert, Rectangle area, Image sealImage) {
            // Configures the main appearance: graphic-only rendering of the seal image placed at
            // the area's lower-left corner, with the certificate, Sid as the reason, and the
            // encoded info XML as the contact.
            sap.SignatureGraphic = sealImage;
            sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
            sap.SignatureGraphicGState = m_SignatureInfo.SealGState;
            sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC;

            sap.Certificate = cert;
            sap.Reason = m_SignatureInfo.Sid;
            // An empty SignDate is filled with the current time and written back in
            // TGUtils.DataTimeFormart, so later uses of the info carry the same timestamp. Any
            // value given is parsed with Convert.ToDateTime.
            if (String.IsNullOrEmpty(m_SignatureInfo.SignDate))
            {
                sap.SignDate = DateTime.Now;
                m_SignatureInfo.SignDate = sap.SignDate.ToString(TGUtils.DataTimeFormart);
            }
            else
            {
                sap.SignDate = Convert.ToDateTime(m_SignatureInfo.SignDate);
            }
            sap.Contact = Convert.ToBase64String(Encoding.UTF8.GetBytes(m_SignatureInfo.ToXMLString()));
            sap.Acro6Layers = true;
            sap.Layer2Text = "";
        }

        /// <summary>，
        /// 设置签章域字典
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="refSig"></param>
        /// <param name="sap"></param>
        /// <param name="area"></param>
        /// <param name="currentPageNum"></param>
        /// <param name="fieldName"></param>
        /// <param name="isSingle"></param>
        /// <returns></returns>
        private PdfFormField SetSignatureField(PdfWriter writer, PdfIndirectReference refSig, PdfSignatureAppearance sap, Rectangle area, int currentPageNum, string fieldName, bool isSingle) {
            // Builds one printable, locked signature widget whose /V points at refSig. Its normal
            // appearance is taken from sap's current settings, so callers must set the visible
            // signature and graphic first.
            PdfFormField signatureField = PdfFormField.CreateSignature(writer);
            signatureField.Flags = PdfFormField.FLAGS_PRINT | PdfFormField.FLAGS_LOCKED;
            
            // Single-page extra seals keep the given name. The other modes add a per-page suffix,
            // so copies in one entry differ only by page number.
            if (isSingle)
            {
                signatureField.FieldName = fieldName;
            }
            else
            {
                if (m_SignatureInfo.IsRealSign)
                {
                    signatureField.FieldName = fieldName + RQF_FIELD_NAME + currentPageNum;
                }
                else
                {
                    signatureField.FieldName = fieldName+ QF_FIELD_NAME + currentPageNum;
                }
            }
            signatureField.Put(PdfName.V, refSig);
            signatureField.Page = currentPageNum;
            // An invisible appearance gets a zero-size widget rectangle.
            if (!sap.IsInvisible())
            {
                signatureField.SetWidget(area, null);
            }
            else
            {
                signatureField.SetWidget(new Rectangle(0, 0), null);
            }
            sap.ResetPdfTemplate(false);
            signatureField.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, sap.GetAppearance());
            sap.ResetPdfTemplate(true);
            return signatureField;
        }

        /// <summary>
        /// 单页多次盖章
        /// </summary>
        /// <param name="sap"></param>
        /// <param name="pageNum"></param>
        /// <param name="area"></param>
        /// <param name="sealImage"></param>
        /// <param name="fieldName"></param>
        private void SetSignAppearanceMutiSign(PdfSignatureAppearance sap, int pageNum, Rectangle area, Image sealImage, string fieldName) {
            // Reuses the shared appearance object for an extra seal on one page. The main
            // appearance is put back later from qfCacheData.
            PdfWriter writer = m_PdfStamper.Writer;
            PdfIndirectReference refSig = writer.PdfIndirectReference;
            sap.SetVisibleSignature(area, pageNum, null);
            sap.SignatureGraphic = sealImage;
            sap.SignatureGraphic.SetAbsolutePosition(area.Left, area.Bottom);
            sap.SignatureGraphicGState = m_SignatureInfo.SealGState;
            PdfFormField signatureField = SetSignatureField(writer, refSig, sap, area, pageNum, fieldName, true);
            AddPdfFormField(signatureField, pageNum);
        }

        /// <summary>
        /// 多页盖章（复制模式）
        /// </summary>
        /// <param name="sap"></param>
        /// <param name="pageNums"></param>
        /// <param name="area"></param>
        /// <param name="sealImage"></param>
        /// <param name="fieldName"></param>
        private void SetSignAppearanceMuti(PdfSignatureAppearance sap, int[] pageNums, Rectangle area, Image sealImage, string fieldName, int index, TGSignListData signListItem) {
            // Adds one widget per page, starting at index. The shared appearance is reset only
            // when the placement changes, so pages that match the last placement reuse its
            // rendering.
            PdfWriter writer = m_PdfStamper.Writer;
            PdfIndirectReference refSig = writer.PdfIndirectReference;
            int firstRotation = m_PdfStamper.Reader.GetPageRotation(pageNums[0]);
            Rectangle firstPageSize = m_PDFReader.GetPageSize(pageNums[0]);

            for (int k = index; k < pageNums.Length; k++)
            {
                int pageNum = pageNums[k];
                bool isSetVisibleSignature = false;
                int rotation = m_PdfStamper.Reader.GetPageRotation(pageNums[k]);
                Rectangle pageRect = m_PDFReader.GetPageSize(pageNums[k]);
                if (1 == m_SignatureInfo.IsTopLeft)
                {
                    // With IsTopLeft, the area is recomputed when rotation or page size differs by
                    // more than 1 point from the last page it was computed for. That page then
                    // becomes the new reference.
                    if (firstRotation != rotation || Math.Abs(firstPageSize.Width - pageRect.Width) > 1.0f || Math.Abs(firstPageSize.Height - pageRect.Height) > 1.0f)
                    {
                        float leftOffset = 0;
                        if (rotation % 180 == 90)
                        {
                            leftOffset = pageRect.Width;
                        }
                        else
                        {
                            leftOffset = pageRect.Height;
                        }
                        area = m_SignatureInfo.GetSealArea(signListItem, 0, 0, leftOffset);
                        area = TGSignatureInfo.CovertSealArea(m_PDFReader, pageNums[k], area, false);
                        if (null == area)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_AREA_ERR);
                        }
                        firstPageSize = pageRect;
                    }
                }
                Rectangle checkedArea = CheckAndUpdateSignPos(area, m_PDFReader, pageNum);
                // The appearance is reset for the first position, after a rotation change, or when
                // bounds checking moved the area. firstRotation then follows the latest page.
                if (0 == k || firstRotation != rotation || !checkedArea.Equals(area))
                { // rotation该方式与不同页面尺寸的PDF不兼容 或 用于矫正area坐标
                    firstRotation = rotation;
                    isSetVisibleSignature = true;
                }
                if (isSetVisibleSignature)
                {
                    sap.SetVisibleSignature(checkedArea, pageNum, null);
                    sap.SignatureGraphic = sealImage;
                    sap.SignatureGraphic.SetAbsolutePosition(checkedArea.Left, checkedArea.Bottom);
                    sap.SignatureGraphicGState = m_SignatureInfo.SealGState;
                }
                PdfFormField signatureField = SetSignatureField(writer, refSig, sap, checkedArea, pageNum, fieldName, false);
                AddPdfFormField(signatureField, pageNum);
            }
        }
        /// <summary>
        /// 任意位置多次盖章
        /// </summary>
        /// <param name="sap"></param>
        /// <param name="fieldPosList"></param>
        /// <param name="sealImage"></param>
        /// <param name="fieldName"></param>
        private void SetSignAppearanceKeyWord(PdfSignatureAppearance sap, List<AcroFields.FieldPosition> fieldPosList, Image sealImage, string fieldName, int index) {
            // Places a copy of the seal at each keyword position starting from index. The
            // appearance is reset at position 0 or when a page's rotation differs from the first
            // position's page.
            PdfWriter writer = m_PdfStamper.Writer;
            PdfIndirectReference refSig = writer.PdfIndirectReference;

            int firstRotation = m_PdfStamper.Reader.GetPageRotation(fieldPosList[0].page);

            for (int k = index; k < fieldPosList.Count; k++)
            {
                int pageNum = fieldPosList[k].page;
                Rectangle keywordArea = fieldPosList[k].position;
                bool isSetVisibleSignature = false;
                if (0 == k || firstRotation != m_PdfStamper.Reader.GetPageRotation(pageNum))
                { // rotation该方式与不同页面尺寸的PDF不兼容 或 用于矫正area坐标
                    isSetVisibleSignature = true;

                }
                if (isSetVisibleSignature)
                {
                    sap.SetVisibleSignature(keywordArea, pageNum, null);
                    sap.SignatureGraphic = sealImage;
                    sap.SignatureGraphic.SetAbsolutePosition(keywordArea.Left, keywordArea.Bottom);
                    sap.SignatureGraphicGState = m_SignatureInfo.SealGState;
                }
                // Each position gets its own index suffix before SetSignatureField adds the page
                // suffix, so two hits on one page still get distinct names.
                string name = fieldName + RMUL_FIELD_NAME + k.ToString();
                PdfFormField signatureField = SetSignatureField(writer, refSig, sap, keywordArea, pageNum, name, false);
                AddPdfFormField(signatureField, pageNum);
            }
        }

        /// <summary>
        /// 计算满足需求的骑缝章数量
        /// </summary>
        /// <param name="pageCount"></param>
        /// <param name="realSealCount"></param>
        /// <param name="realPerSealNum"></param>
        /// <param name="lastPerSealNum"></param>
        private void GetQFSealNum(int pageCount, ref int realSealCount, ref int realPerSealNum, ref int lastPerSealNum) {
            // pageCount / 20 is integer division, so sealNum is a whole number. At most 20 pages
            // share one cross-page seal.
            double sealNum = pageCount / 20;
            realSealCount = 0;
            realPerSealNum = 0;
            if (sealNum < 1)
            {
                realSealCount = 1;
                realPerSealNum = pageCount;
            }
            else
            {
                // Extra pages add a group, and the shortfall is spread over all groups, rounding
                // 0.5 up. For example, 45 pages gives 3 groups of 15, and 21 pages gives 10 per
                // group with 11 in the last.
                int yu = pageCount % 20;
                realSealCount = (int)sealNum;
                if (yu > 0)
                {
                    realSealCount++;
                    int minJian = (20 - yu) / realSealCount;
                    double d = (20 - yu) / (double)realSealCount;
                    if (d - minJian >= 0.5)
                    {
                        minJian++;
                    }
                    realPerSealNum = 20 - minJian;
                }
                else
                {
                    realPerSealNum = 20;
                }
            }
            // The last group takes what remains. For example, 47 pages gives 16 per group and 47 -
            // 32 = 15 in the last. Fewer than 20 pages gives one group holding all of them.
            lastPerSealNum = pageCount - realPerSealNum * (realSealCount - 1);
        }
        /// <summary>
        /// 形成骑缝章
        /// </summary>
        /// <param name="sap"></param>
        /// <param name="pageNums"></param>
        /// <param name="sealImages"></param>
        /// <param name="fieldName"></param>
        private void SetSignAppearanceQF(PdfSignatureAppearance sap, int[] pageNums, List<Image> sealImages, int realSealCount, int realPerSealNum, int lastPerSealNum, TGSignListData signListItem, string fieldName, int index) {
            // Walks the pages in group order. Middle groups reuse the first slice images by index.
            // Before the last group, which is entered only when there are several, the first
            // realPerSealNum images are removed, so that indexing by position selects the last
            // group's slices.
            PdfReader reader = m_PdfStamper.Reader;
            PdfWriter writer = m_PdfStamper.Writer;
            PdfIndirectReference refSig = writer.PdfIndirectReference;
            // pageIndex runs across all groups. It starts at 1 for entry 0 because the first page
            // already has the main appearance.
            int pageIndex = index;
            Rectangle pageArea = null;
            for (int i = 1; i <= realSealCount; i++)
            {
                int startPos = 0;
                int endPos = realPerSealNum;
                if (i == 1)
                {
                    startPos = index;
                }
                else if (i == realSealCount)
                {
                    sealImages.RemoveRange(0, realPerSealNum);
                    endPos = lastPerSealNum;
                }
                for (; startPos < endPos; startPos++)
                {
                    int pageNum = pageNums[pageIndex];
                    pageIndex++;
                    // Each page gets its own area, sized from this group's slice count and then
                    // checked against the page bounds.
                    pageArea = m_SignatureInfo.GetSealArea(m_PDFReader, pageNum, endPos, signListItem);
                    pageArea = CheckAndUpdateSignPos(pageArea, m_PDFReader, pageNum);
                    sap.SetVisibleSignature(pageArea, pageNum, null);
                    sap.SignatureGraphic = sealImages[startPos];
                    sap.SignatureGraphic.SetAbsolutePosition(pageArea.Left, pageArea.Bottom);
                    sap.SignatureGraphicGState = m_SignatureInfo.SealGState;
                    PdfFormField signatureField = SetSignatureField(writer, refSig, sap, pageArea, pageNum, fieldName, false);
                    AddPdfFormField(signatureField, pageNum);
                }
            }
        }
        /// <summary>
        /// Errors are logged, not thrown. A stamper whose Close throws keeps its reference, and
        /// CloseStamper will try to close it again next time.
        /// </summary>
        private void CloseStamper(){
            if (null != m_PdfStamper){
                try{
                    m_PdfStamper.Close();
                    m_PdfStamper = null;
                }catch(Exception e){
                    tgLog.logWrite(e);
                }
            }
            if (null != m_StreamOutput){
                try{
                    TGUtils.FileStreamRelease(m_StreamOutput as FileStream, true);
                    m_StreamOutput = null;
                }catch(Exception e){
                    tgLog.logWrite(e);
                }
            }
        }
        /// <summary>
        /// Keeps the reader, which Close will close later, and the default output path. No step has
        /// run yet.
        /// </summary>
        public PDFSignCtrl(PdfReader reader, string filePath) {
            this.m_PDFReader = reader;
            this.m_PDFFilePath = filePath;
        }
        /// <summary>
        /// Runs Close at finalization, so an instance that is never closed still releases its
        /// stamper, stream and reader.
        /// </summary>
        ~PDFSignCtrl(){
            Close();
        }

        /// <summary>
        /// 设置基本参数，并创建PdfSignatureAppearance
        /// </summary>
        /// <returns></returns>
        /// <param name="signatureInfo">意群签名信息B64字符串</param>
        /// <param name="tsaClient">时间戳服务接口</param>
        /// <param name="isTsaForce">时间戳服务是否强制要求，为true表示签名随机数据时强制进行时间戳，无时间戳不能签名</param>
        public int SetSignatureInfo(string signatureInfo,ITSAClient tsaClient,bool isTsaForce){
            // Can be repeated until hashing begins. Each call discards the previous stamper and
            // rebuilds it from the new parameters.
            if (this.m_CurrentStep > STEP_1_SetSignatureInfo)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_COMPLETE_SIGN_STEPS);
            }
            this.m_CurrentStep = STEP_1_SetSignatureInfo;
            this.CloseStamper();
            int nErrCode = 0;
            try {
                this.m_SignatureInfo = new TGSignatureInfo();
                this.m_SignatureInfo.LoadXml(signatureInfo);
                this.m_TsaClient = tsaClient;
                this.m_isTsaForce = isTsaForce;

                nErrCode = this.CreateSignStamper();
                
            } catch (Exception e) {
                // Clears the parsed info so the failed parameters are not used. The step counter
                // stays at 1.
                this.m_SignatureInfo = null;
                throw e;
            }
            return nErrCode;
        }
        /// <summary>
        /// 获取被签文件的hash
        /// </summary>
        /// <returns></returns>
        /// <param name="hashOid">哈希算法Hash OID</param>
        public string GetFileContentHash(string hashOid)  {
            // Can run again until AddSignData starts. Each run creates fresh hash and PKCS#7
            // state, and the last call's result is the one AddSignData uses.
            if (this.m_CurrentStep < STEP_1_SetSignatureInfo){
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_PARAM_IS_NOT_SET);
            }
            if (this.m_CurrentStep > STEP_2_GetFileContentHash){
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_COMPLETE_SIGN_STEPS);
            }
            this.m_CurrentStep = STEP_2_GetFileContentHash;
            this.m_HashInfB64 = "";
            this.m_HashOid = hashOid;
            // SM2 signatures, or an empty OID, use the signature algorithm OID from the info
            // instead.
            if (m_SignatureInfo.IsSM2 || String.IsNullOrEmpty( hashOid ))
            {
                this.m_HashOid = m_SignatureInfo.SigAlgOid;
            }
            string hashAlgorithm = iTextSharp.text.pdf.security.DigestAlgorithms.GetDigest(this.m_HashOid);
            

            // Builds the stamper again if the output stream is gone. The stamper still uses the
            // parameters from step 1.
            if (null==m_StreamOutput)
            {
                CreateSignStamper();
            }
            // The range stream covers every byte of the output except the reserved /Contents hole,
            // so the digest matches what a verifier computes.
            Stream s = m_PdfStamper.SignatureAppearance.GetRangeStream();
            try
            {
                s.Seek(0, SeekOrigin.Begin);
                hash = TGUtils.ComputeHash(s, hashAlgorithm);
            }
            finally
            {
                s.Close();
            }
            // Without PKCS#7 the raw digest goes to the signer, and AddSignData embeds whatever
            // comes back unchanged.
            if (!m_SignatureInfo.IsPDFP7)
            {// SM2不支持PDF P7标准，不是采用标注标注签章，是采用填充固定长度字符串后进行替换，只能直接将原文Hash传到签名卡进行签名
                this.m_HashInfB64 = Convert.ToBase64String(hash);
            }
            else
            {
                // 创建一个证书格式
                byte[] nssCert = Convert.FromBase64String(m_SignatureInfo.CertB64);
                // The signer's certificate is decoded from CertB64 and forms a one-element chain.
                // No private key is given, because the signature is made outside this class.
                X509CertificateParser certFormat = new X509CertificateParser();
                ICollection<X509Certificate> chain = new X509Certificate[] { certFormat.ReadCertificate(nssCert) };

                // The signer must sign these attribute bytes. GetEncodedPKCS7 later rebuilds them
                // from the same hash and SignDate, so those values must not change between the
                // steps.
                byte[] authenticatedAttributeBytes;

                //字节数据  公钥类型 摘要算法 是否打印一个信息
                m_PdfPkcs7 = new PdfPKCS7(null, chain, hashAlgorithm, false);
                
                //4、获取数字签名属性信息（PKCS7标准）
                //  --返回被PKCS7序列化后的SignedAttributes，该方法与Adobe的密码学接口兼容
                authenticatedAttributeBytes = m_PdfPkcs7.getAuthenticatedAttributeBytes(hash, m_PdfStamper.SignatureAppearance.SignDate, ocsp, crlBytes, this.sigtype);
                
                //将取得的数字签章属性值加以 BASE64编码 返回
                this.m_HashInfB64 = Convert.ToBase64String(authenticatedAttributeBytes);
            }
            return this.m_HashInfB64;
        }
        /// <summary>
        /// 添加签名数据
        /// </summary>
        /// <returns></returns>
        /// <param name="signDataB64">数字签名B64字符串</param>
        public int AddSignData(string signDataB64) {
            // Allowed only right after step 2. The step moves to 3 before any work, so a failure
            // here blocks both a retry and SavePDFFile.
            if (this.m_CurrentStep < STEP_2_GetFileContentHash)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_NOT_GET_FILE_HASH);
            }
            else if (this.m_CurrentStep >= STEP_3_AddSignData)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_SIGN_IS_FINISH);
            }
            this.m_CurrentStep = STEP_3_AddSignData;
            int nErrCode = 0;
            byte[] encodedSig = null;
            // For SM2 signatures that are not GuoBan seals, the returned value is re-encoded by
            // TGUtils.ECCSignautre before use.
            if (m_SignatureInfo.IsSM2 && !m_SignatureInfo.IsGuoBanSeal)
            {
                TGUtils.ECCSignautre eccSig = new TGUtils.ECCSignautre(signDataB64);
                encodedSig = eccSig.GetEncoded();
            }
            else
            {
                encodedSig = Convert.FromBase64String(signDataB64);
            }
            PdfString contentsString = null;
            byte[] dataPKCS7 = null;
            if (!m_SignatureInfo.IsPDFP7 )
            {// SM2不支持PDF P7标准，不是采用标注标注签章，是采用填充固定长度字符串后进行替换
                dataPKCS7 = encodedSig;
            }
            else{
                // In PKCS#7 mode the outside signature is attached, then the full PKCS#7 is
                // encoded with the same digest, date and certificate data used in step 2.
                String hashAlgorithm = iTextSharp.text.pdf.security.EncryptionAlgorithms.GetAlgorithm(m_HashOid);
                m_PdfPkcs7.SetExternalDigest(encodedSig, null, hashAlgorithm);

                try {
                    dataPKCS7 = m_PdfPkcs7.GetEncodedPKCS7(hash, m_PdfStamper.SignatureAppearance.SignDate, m_TsaClient, ocsp, crlBytes, sigtype);
                } catch (Exception e) {
                    // 如果时间戳不强制要求，则退化如果时间戳失败时不使用时间戳
                    if (this.m_isTsaForce) {
                        throw e;
                    } else {
                        dataPKCS7 = m_PdfPkcs7.GetEncodedPKCS7(hash, m_PdfStamper.SignatureAppearance.SignDate, null, ocsp, crlBytes, sigtype);
                    }
                }
            }
            // An encoded signature longer than the reserved slot fails. For example, a 9500-byte
            // PKCS#7 does not fit into 9192 bytes.
            int reservedSize = EstimatedSize();
            if (EstimatedSize() < dataPKCS7.Length) {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_NOT_ENOUGH_SPACE);
            }

            // Zero-padding to the reserved length keeps the hex string exactly the size declared
            // to PreClose, which Close requires.
            byte[] paddedSig = new byte[reservedSize];
            System.Array.Copy(dataPKCS7, 0, paddedSig, 0, dataPKCS7.Length);

            
            contentsString = new PdfString(paddedSig);
            
            contentsString = contentsString.SetHexWriting(true);
            PdfDictionary paddedDictionary = new PdfDictionary();
            paddedDictionary.Put(PdfName.CONTENTS, contentsString);
            // Writes the /Contents value into the reserved slot and finishes the stamper output
            // into the temporary file.
            m_PdfStamper.SignatureAppearance.Close(paddedDictionary);
            
            this.m_CurrentStep = STEP_3_AddSignDataSuccess;
            return nErrCode;
        }
        /// <summary>
        /// 保存签章后的PDF文件
        /// </summary> 
        /// <returns></returns>
        /// <param name="filePath">PDF文件保存路径，如果为null或空字符串，则采用原始文件路径并覆盖</param>
        public int SavePDFFile(string filePath){
            // Requires a successful AddSignData and a live output stream. It copies the temporary
            // file instead of writing the target directly, which allows overwriting the file that
            // was read.
            int nErrCode = 0;
            if (this.m_CurrentStep < STEP_3_AddSignDataSuccess)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_IS_NOT_SIGN_SUCCESS);
            }
            if (null == m_StreamOutput)
            {
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_GET_SIGNED_FILE_FAILED);
            }
            if (String.IsNullOrEmpty(filePath))
            {
                filePath = this.m_PDFFilePath;// tmp_path (文件路径)
            }
            // 如果使用 PdfStamper,FileStream不能改变已存在文件，无法输出到已存在文件,新签名时,就没法覆盖掉原来的文件
            string tmpFilePath = ((FileStream)m_StreamOutput).Name;

            // TGUtils.FileCopy is called with overwrite true, so an existing file at the target
            // path is replaced, including the original input when no path was given.
            TGUtils.CheckFileWritePower(filePath, true, false);
            // 这个地方是个容易出错的地方,在WIN7 64位机下已存在文件无法被覆盖
            TGUtils.FileCopy(tmpFilePath, filePath, true);
            return nErrCode;
        }

        public string GetFilePath() {
            return this.m_PDFFilePath;
        }

        /// <summary>
        /// Releases the stamper, the temporary stream and the reader. Afterwards the reader is
        /// null, so calling SetSignatureInfo on this instance would fail.
        /// </summary>
        public void Close() {
            this.CloseStamper();
            if (null != m_PDFReader)
            {
                m_PDFReader.Close();
                this.m_PDFReader = null;
            }
        }
        
    }
}
