/*
 * Converts source files to PDF and reports every outcome as an ErrorMsgData rather than throwing.
 * Office-type files go through COM: a public method tries a ProgID list in order with
 * GetApplication and hands the first created object by ref to a ConvertPDFBy*App helper. That
 * helper opens the file, exports it late-bound through InvokeMember, and in finally closes the
 * document unsaved and quits the application. ConvertWordToPDF does the same with early-bound Word
 * interop types. Images and TIFF frames are placed with iTextSharp on pages sized to the image
 * plus a configured margin, and ConvertPDFToGray flattens a PDF into a temporary file before
 * rewriting it in grayscale.
 */
using System;
using System.Text;
using Microsoft.Office.Interop.Word;

using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.converter;
using iTextSharp.text.pdf.parser;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace CaltaLio
{
    /// <summary>
    /// Holds only static routines and no state, so each Office conversion starts and quits its own
    /// application instance.
    /// </summary>
    internal class TGPDFConvert
    {
        #region WPS实现

        /// <summary>
        /// Passed as the ExportFormat argument of the late-bound ExportAsFixedFormat call in
        /// ConvertPDFByWordApp; only the PDF member is used.
        /// </summary>
        public enum WdExportFormat
        {
            wdExportFormatPDF = 17,
            wdExportFormatXPS = 18

        }

        /// <summary>
        /// Passed as the first (Type) argument of the workbook's ExportAsFixedFormat in
        /// ConvertPDFByExcelApp; only xlTypePDF is used.
        /// </summary>
        public enum XlFixedFormatType
        {
            xlTypePDF = 0,
            xlTypeXPS = 1
        }

        /// <summary>
        /// Resolves a ProgID to a COM type, creates an instance, and returns both through the ref
        /// parameters. The result stays TG_CANNOT_FIND_CONVPDF_PLUGIN when the ProgID is not
        /// registered (GetTypeFromProgID returns null) or no instance comes back, and a thrown
        /// exception is mapped by GetErrorMsg. type can be set even when creation fails, so callers
        /// test the error code.
        /// </summary>
        private static ErrorMsgData GetApplication(string progID, ref Type type, ref Object wdApp)
        {
            ErrorMsgData errMsg = TGErrorMsg.TG_CANNOT_FIND_CONVPDF_PLUGIN;

            try
            {
                type = Type.GetTypeFromProgID(progID);
                if (type != null)
                {
                    wdApp = Activator.CreateInstance(type);
                    if (wdApp != null)
                    {
                        errMsg = TGErrorMsg.TG_OK;
                    }
                }
            }
            catch (Exception exp)
            {
                errMsg = TGErrorMsg.GetErrorMsg(exp);
            }

            return errMsg;
        }

        /// <summary>
        /// Drives a Word-compatible application object by reflection. Visible is set to false,
        /// Documents.Open receives 16 positional arguments, and ExportAsFixedFormat receives 15.
        /// Every unset slot holds Missing.Value, so the COM binder applies that parameter's
        /// default. Export failures are logged and reported as TG_CONVERT_OT_PDF_FAILED. Whenever
        /// appObj is set it is quit in finally and nulled through ref, so the caller cannot reuse
        /// it.
        /// </summary>
        private static ErrorMsgData ConvertPDFByWordApp(string srcFilePath, string pdfFilePath, ref Type appType, ref Object appObj)
        {
            ErrorMsgData errMsg = TGErrorMsg.TG_OK;
            Object docObject = null;
            Object[] paramArry = null;

            try
            {
                paramArry = new object[1];
                paramArry[0] = false;    //不可见

                appType.InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty, null, appObj, paramArry);

                Object docs = appType.InvokeMember("Documents", System.Reflection.BindingFlags.GetProperty, null, appObj, null);

                paramArry = new object[16];

                paramArry[0] = srcFilePath;

                for (int i = 1; i < paramArry.Length; ++i)
                {
                    paramArry[i] = System.Reflection.Missing.Value;
                }

                // The third Open argument is ReadOnly, so the source opens read-only.
                paramArry[2] = true; //只读方式
                docObject = appType.InvokeMember("Open", System.Reflection.BindingFlags.InvokeMethod, null, docs, paramArry);

                paramArry = new object[15];

                paramArry[0] = pdfFilePath;
                paramArry[1] = WdExportFormat.wdExportFormatPDF;

                for (int i = 2; i < paramArry.Length; ++i)
                {
                    paramArry[i] = System.Reflection.Missing.Value;
                }

                //turn文档到文件pdfFilePath按照WdExportFormat.wdExportFormatPDF
                appType.InvokeMember("ExportAsFixedFormat", System.Reflection.BindingFlags.InvokeMethod, null, docObject, paramArry);
            }
            catch (Exception exp)
            {
                tgLog.logWrite(exp);
                errMsg = TGErrorMsg.TG_CONVERT_OT_PDF_FAILED;
            }
            finally
            {
                // Close and Quit both get SaveChanges false plus two Missing values, so nothing is
                // written back to the source. An exception thrown here is not caught in this
                // method and reaches ConvertWpsToPDF's catch, which maps it with GetErrorMsg.
                paramArry = new object[3];
                paramArry[0] = false;
                for (int i = 1; i < paramArry.Length; ++i)
                {
                    paramArry[i] = System.Reflection.Missing.Value;
                }

                if (docObject != null)
                {
                    appType.InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, docObject, paramArry);
                    docObject = null;
                }

                if (appObj != null)
                {
                    appType.InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, appObj, paramArry);
                    appObj = null;
                }
            }

            return errMsg;
        }

        /// <summary>
        /// Early-bound Word variant: it creates an ApplicationClass directly instead of probing
        /// ProgIDs, opens the file read-only and exports it. A null document yields
        /// TG_CONVERT_OT_PDF_FAILED, while any exception, including one from Close or Quit, is
        /// mapped by GetErrorMsg.
        /// </summary>
        public static ErrorMsgData ConvertWordToPDF(string srcFilePath, string pdfFilePath)
        {
            ErrorMsgData errMsg = TGErrorMsg.TG_OK;
            object oMissing = System.Reflection.Missing.Value;

            Microsoft.Office.Interop.Word.ApplicationClass wdapp = null;
            Microsoft.Office.Interop.Word.Document wddoc = null;

            try
            {
                object oTemplate = srcFilePath;
                Microsoft.Office.Interop.Word.WdExportFormat format = Microsoft.Office.Interop.Word.WdExportFormat.wdExportFormatPDF;

                wdapp = new Microsoft.Office.Interop.Word.ApplicationClass();
                object isReadOnly = true;

                wddoc = wdapp.Documents.Open(ref oTemplate, ref oMissing, ref isReadOnly,
                    ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                    ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                    ref oMissing, ref oMissing, ref oMissing, ref oMissing);
                if (wddoc != null)
                {
                    // After the path and format, the positional arguments mean: do not open after
                    // export, optimise for print, whole document (From and To 0 apply only to a
                    // page range), content only, include document properties, keep IRM, bookmarks
                    // from Word bookmarks, structure tags, bitmap missing fonts, and no ISO
                    // 19005-1 output.
                    wddoc.ExportAsFixedFormat(
                        pdfFilePath,
                        format,
                        false,
                        Microsoft.Office.Interop.Word.WdExportOptimizeFor.wdExportOptimizeForPrint,
                        Microsoft.Office.Interop.Word.WdExportRange.wdExportAllDocument,
                        0, 0,
                        Microsoft.Office.Interop.Word.WdExportItem.wdExportDocumentContent,
                        true,
                        true,
                        Microsoft.Office.Interop.Word.WdExportCreateBookmarks.wdExportCreateWordBookmarks,
                        true, true, false, ref oMissing
                        );
                }
                else
                {
                    errMsg = TGErrorMsg.TG_CONVERT_OT_PDF_FAILED;
                }


            }
            catch (Exception exp)
            {
                errMsg = TGErrorMsg.GetErrorMsg(exp);
            }
            finally
            {
                // The document is closed and the application quit without saving, and both
                // references are cleared even when conversion failed.
                object doNotSaveChanges = false;
                //关闭执行过程
                if (wddoc != null)
                {
                    wddoc.Close(ref doNotSaveChanges, ref oMissing, ref oMissing);
                    wddoc = null;
                }

                if (wdapp != null)
                {
                    wdapp.Quit(ref doNotSaveChanges, ref oMissing, ref oMissing);
                    wdapp = null;
                }
            }

            return errMsg;

        }

        /// <summary>
        /// 将WPS档转换成PDF档
        /// </summary>
        /// <param name="srcFilePath"></param>
        /// <param name="pdfFilePath"></param>
        /// <returns></returns>
        public static ErrorMsgData ConvertWpsToPDF(string srcFilePath, string pdfFilePath)
        {
            // Tries the ProgIDs in order and stops at the first one that creates an instance. If
            // none succeeds, errMsg keeps the error from the last attempt and no conversion runs.
            ErrorMsgData errMsg = TGErrorMsg.TG_OK;

            Object appObj = null;
            Type appType = null;

            string[] appProgIDList = new string[] { "Kwps.Application", "Wps.Application" };

            try
            {
                int i;
                for (i = 0; i < appProgIDList.Length; ++i)
                {
                    errMsg = GetApplication(appProgIDList[i], ref appType, ref appObj);

                    if (errMsg.errorCode == TGErrorMsg.TG_OK.errorCode)
                    {
                        break;
                    }
                }

                if (errMsg.errorCode == TGErrorMsg.TG_OK.errorCode)
                {
                    errMsg = TGPDFConvert.ConvertPDFByWordApp(srcFilePath, pdfFilePath, ref appType, ref appObj);
                }
            }
            catch (Exception exp)
            {
                errMsg = TGErrorMsg.GetErrorMsg(exp);
            }

            return errMsg;
        }
        #endregion

        #region 转换图片文件
        /// <summary>
        /// 把TIF档转换成PDF档
        /// </summary>
        /// <param name="srcFilePath"></param>
        /// <param name="pdfFilePath"></param>
        /// <returns></returns>
        public static ErrorMsgData ConvertTifToPDF(string srcFilePath, string pdfFilePath)
        {
            // The TIFMargin setting (default 0) is added on all four sides. The page size comes
            // from the first frame only: an 800 by 600 frame with margin 10 gives an 820 by 620
            // page. The document and output stream are created on that first frame, and later
            // frames are added to the same document. A file with zero frames writes no output and
            // still returns TG_OK.
            ErrorMsgData errMsg = TGErrorMsg.TG_OK;

            iTextSharp.text.Document doc = null;
            iTextSharp.text.pdf.PdfWriter writer = null;
            float pxMargin = TGConfig.GetConfigByKey("TIFMargin", 0); //TIF转PDF后页边距默认为0
            System.Drawing.Image image = null;

            try
            {
                image = System.Drawing.Image.FromFile(srcFilePath);
                Guid objGuid;
                // Frames are counted and selected along the first frame dimension only; each
                // active frame is re-read as a PNG-encoded iTextSharp image.
                objGuid = (Guid)image.FrameDimensionsList.GetValue(0);

                //This will tell us how many TIFFs are in the file(page count)
                System.Drawing.Imaging.FrameDimension frameDimensions = new System.Drawing.Imaging.FrameDimension(objGuid);
                // Gets the number of pages from the tiff image (if multipage) 
                int frameNum = image.GetFrameCount(frameDimensions);

                //This loop will cycle through each image in the multi-page tiff
                for (int index = 0; index < frameNum; ++index)
                {
                    image.SelectActiveFrame(frameDimensions, index);

                    if (doc == null)
                    {
                        iTextSharp.text.Image imagepdf = iTextSharp.text.Image.GetInstance(image, ImageFormat.Png);
                        doc = new iTextSharp.text.Document(new iTextSharp.text.Rectangle(imagepdf.Width + pxMargin * 2, imagepdf.Height + pxMargin * 2), pxMargin, pxMargin, pxMargin, pxMargin);
                        writer = iTextSharp.text.pdf.PdfWriter.GetInstance(doc, new FileStream(pdfFilePath, FileMode.Create, FileAccess.Write));
                        doc.Open();
                    }

                    iTextSharp.text.Image imgnew = iTextSharp.text.Image.GetInstance(image, ImageFormat.Png);
                    doc.Add(imgnew);
                }
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
                errMsg = TGErrorMsg.TG_CONVERT_OT_PDF_FAILED;
            }
            finally
            {
                // The document is closed before the writer. The GDI+ image is disposed last, since
                // Image.FromFile keeps the source file locked until disposal.
                if (doc != null && doc.IsOpen()) { doc.Close(); }
                if (writer != null) writer.Close();
                if (image != null) image.Dispose();
            }

            return errMsg;
        }

        /// <summary>
        /// 把图片档转换成PDF档
        /// </summary>
        /// <param name="srcFilePath"></param>
        /// <param name="pdfFilePath"></param>
        /// <returns></returns>
        public static ErrorMsgData ConvertPicToPDF(string srcFilePath, string pdfFilePath)
        {
            // Single-image variant: iTextSharp loads the file itself, the page is the image size
            // plus twice the PICMargin setting (default 0), and the image is added once. Failures
            // are logged by message only and reported as TG_CONVERT_OT_PDF_FAILED.
            ErrorMsgData errMsg = TGErrorMsg.TG_OK;

            iTextSharp.text.Document doc = null;
            iTextSharp.text.pdf.PdfWriter writer = null;
            float pxMargin = TGConfig.GetConfigByKey("PICMargin", 0); //JPG转PDF后页边距默认为0

            try
            {
                iTextSharp.text.Image imagepdf = iTextSharp.text.Image.GetInstance(srcFilePath);
                doc = new iTextSharp.text.Document(new iTextSharp.text.Rectangle(imagepdf.Width + pxMargin * 2, imagepdf.Height + pxMargin * 2), pxMargin, pxMargin, pxMargin, pxMargin);
                writer = iTextSharp.text.pdf.PdfWriter.GetInstance(doc, new FileStream(pdfFilePath, FileMode.Create, FileAccess.Write));
                doc.Open();
                doc.NewPage();
                doc.Add(imagepdf);
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex.Message);
                errMsg = TGErrorMsg.TG_CONVERT_OT_PDF_FAILED;
            }
            finally
            {
                if (doc != null && doc.IsOpen()) { doc.Close(); }
                if (writer != null) writer.Close();
            }

            return errMsg;
        }
        /// <summary>
        /// 平面化PDF表单
        /// </summary>
        /// <param name="fileNameExisting">现有的PDF文件</param>
        /// <param name="password">PDF文件密码</param>
        /// <param name="fileNameNew">生成的PDF文件</param>
        private static void PDFFormFaltenting(string fileNameExisting, string password, string fileNameNew)
        {
            // Writes a copy with form fields, annotations and free-text annotations flattened into
            // page content. Closing the stamper writes the output and happens before the reader is
            // closed in finally; the output stream is released by using. Exceptions propagate to
            // the caller.
            using (FileStream outStream = new FileStream(fileNameNew, FileMode.Create))
            {
                PdfReader reader = TGPDFSign.GetPdfReader(fileNameExisting, password, TGPDFSign.TG_FILE_TYPE_PATH, false);
                try
                {
                    PdfStamper stamper = new PdfStamper(reader, outStream);

                    stamper.FormFlattening = true;
                    stamper.AnnotationFlattening = true;
                    stamper.FreeTextFlattening = true;
                    stamper.Close();
                }
                finally
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Flattens the source into a temporary file first so form and annotation appearances
        /// become page content and are grayed too. It then reads that copy and rebuilds the PDF
        /// page by page. Any IOException is reported as TG_FILE_WITHOUT_PERMISSION and other
        /// failures as TG_CONVERT_OT_PDF_FAILED. The temporary file is deleted in finally, after
        /// the reader on it is closed.
        /// </summary>
        public static ErrorMsgData ConvertPDFToGray(string srcFilePath, string password, string pdfFilePath)
        {
            ErrorMsgData errMsg = TGErrorMsg.TG_OK;
            string tempPDF = TGUtils.GenTempFile();

            PdfReader srcReader = null;
            iTextSharp.text.Document doc = null;
            PdfWriter writer = null;

            try
            {
                PdfContentToGrayscaleConverter gray = new PdfContentToGrayscaleConverter();

                PDFFormFaltenting(srcFilePath, password, tempPDF);

                srcReader = TGPDFSign.GetPdfReader(tempPDF, password, TGPDFSign.TG_FILE_TYPE_PATH, true);
                FileStream stream = new FileStream(pdfFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                int page = 1;
                // The document starts with page 1's rotated size and crop box so Open has a valid
                // page; each page, the first included, is sized again in the loop.
                doc = new iTextSharp.text.Document(srcReader.GetPageSizeWithRotation(page));
                writer = PdfWriter.GetInstance(doc, stream);
                writer.CropBoxSize = srcReader.GetCropBox(page);
                doc.Open();
                PdfContentByte canvas = writer.DirectContent;

                int pages = srcReader.NumberOfPages;
                for (page = 1; page <= pages; page++)
                {
                    iTextSharp.text.Rectangle pagesize = srcReader.GetPageSizeWithRotation(page);
                    // SetPageSize and CropBoxSize apply to the next page created, which is why
                    // both are set before NewPage.
                    doc.SetPageSize(pagesize);

                    writer.CropBoxSize = srcReader.GetCropBox(page);
                    doc.NewPage();
                    bool last = page == pages;
                    // Convert runs on the reader's page before GetImportedPage copies it; last is
                    // true only for the final page.
                    gray.Convert(srcReader, page, last);
                    PdfImportedPage ip = writer.GetImportedPage(srcReader, page);
                    // GetPageSizeWithRotation swaps width and height for 90 and 270, so the
                    // imported page is turned back into that box. For 90, a point (x, y) lands at
                    // (y, height - x): a 595 by 842 page rotated 90 reports 842 by 595, and x from
                    // 0 to 595 maps to y from 595 down to 0. 270 maps to (width - y, x), 180 to
                    // (width - x, height - y), and any other value is copied unchanged.
                    switch (pagesize.Rotation)
                    {
                        case 90:
                            canvas.AddTemplate(ip, 0, -1f, 1f, 0, 0, pagesize.Height);
                            break;
                        case 270:
                            canvas.AddTemplate(ip, 0, 1f, -1f, 0, pagesize.Width, 0);
                            break;
                        case 180:
                            canvas.AddTemplate(ip, -1f, 0, 0, -1f, pagesize.Width, pagesize.Height);
                            break;
                        default:
                            canvas.AddTemplate(ip, 1f, 0, 0, 1f, 0, 0);
                            break;
                    }
                }
            }
            catch (IOException exp)
            {
                tgLog.logWrite(exp);
                errMsg = TGErrorMsg.TG_FILE_WITHOUT_PERMISSION;
            }
            catch (Exception exp)
            {
                tgLog.logWrite(exp);
                errMsg = TGErrorMsg.TG_CONVERT_OT_PDF_FAILED;
            }
            finally
            {
                if (doc != null && doc.IsOpen())
                {
                    doc.Close();
                    doc = null;
                }

                if (writer != null)
                {
                    writer.Close();
                    writer = null;
                }

                if (srcReader != null)
                {
                    srcReader.Close();
                }

                File.Delete(tempPDF);
            }

            return errMsg;
        }
        #endregion

        #region 转换EXCEL文件

        /// <summary>
        /// Excel-compatible counterpart of ConvertPDFByWordApp. Workbooks.Open receives only the
        /// path among 15 positional arguments. The workbook's ExportAsFixedFormat takes the
        /// fixed-format type first and the output path second, with the remaining seven left at
        /// their defaults.
        /// </summary>
        private static ErrorMsgData ConvertPDFByExcelApp(string srcFilePath, string pdfFilePath, ref Type appType, ref Object appObj)
        {
            ErrorMsgData errMsg = TGErrorMsg.TG_OK;
            Object docObject = null;
            Object[] paramArry = null;

            try
            {
                paramArry = new object[1];
                paramArry[0] = false;    //不可见

                appType.InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty, null, appObj, paramArry);

                Object books = appType.InvokeMember("Workbooks", System.Reflection.BindingFlags.GetProperty, null, appObj, null);

                paramArry = new object[15];

                paramArry[0] = srcFilePath;

                for (int i = 1; i < paramArry.Length; ++i)
                {
                    paramArry[i] = System.Reflection.Missing.Value;
                }

                docObject = appType.InvokeMember("Open", System.Reflection.BindingFlags.InvokeMethod, null, books, paramArry);

                paramArry = new object[9];
                paramArry[0] = XlFixedFormatType.xlTypePDF;
                paramArry[1] = pdfFilePath;
                for (int i = 2; i < paramArry.Length; ++i)
                {
                    paramArry[i] = System.Reflection.Missing.Value;
                }

                appType.InvokeMember("ExportAsFixedFormat", System.Reflection.BindingFlags.InvokeMethod, null, docObject, paramArry);
            }
            catch (Exception exp)
            {
                tgLog.logWrite(exp);
                errMsg = TGErrorMsg.TG_CONVERT_OT_PDF_FAILED;
            }
            finally
            {
                paramArry = new object[3];
                paramArry[0] = false;
                for (int i = 1; i < paramArry.Length; ++i)
                {
                    paramArry[i] = System.Reflection.Missing.Value;
                }

                // The workbook Close gets SaveChanges false plus two Missing values, and Quit is
                // called with no arguments. An exception here escapes to ConvertExcelToPDF's
                // catch.
                if (docObject != null)
                {
                    appType.InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, docObject, paramArry);
                    docObject = null;
                }

                if (appObj != null)
                {
                    appType.InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, appObj, null);
                    appObj = null;
                }
            }

            return errMsg;
        }

        /// <summary>
        /// Tries the listed ProgIDs in order, so the first registered one is preferred. If every
        /// ProgID fails, the last GetApplication error is returned and no conversion is attempted.
        /// </summary>
        public static ErrorMsgData ConvertExcelToPDF(string srcFilePath, string pdfFilePath)
        {
            ErrorMsgData errMsg = TGErrorMsg.TG_OK;

            Object appObj = null;
            Type appType = null;

            string[] appProgIDList = new string[] { "Excel.Application", "KET.Application" };

            try
            {
                int i;
                for (i = 0; i < appProgIDList.Length; ++i)
                {
                    errMsg = GetApplication(appProgIDList[i], ref appType, ref appObj);

                    if (errMsg.errorCode == TGErrorMsg.TG_OK.errorCode)
                    {
                        break;
                    }
                }

                if (errMsg.errorCode == TGErrorMsg.TG_OK.errorCode)
                {
                    errMsg = TGPDFConvert.ConvertPDFByExcelApp(srcFilePath, pdfFilePath, ref appType, ref appObj);
                }
            }
            catch (Exception exp)
            {
                errMsg = TGErrorMsg.GetErrorMsg(exp);
            }

            return errMsg;

        }
        #endregion

        #region 转换PPT文件
        /// <summary>
        /// File-format codes for the presentation SaveAs call; this class passes only ppSaveAsPDF,
        /// as the FileFormat argument.
        /// </summary>
        public enum PpSaveAsFileType
        {
            ppSaveAsAddIn = 8,
            ppSaveAsBMP = 19,
            ppSaveAsDefault = 11,
            ppSaveAsEMF = 23,
            ppSaveAsGIF = 16,
            ppSaveAsHTML = 12,
            ppSaveAsHTMLDual = 14,
            ppSaveAsHTMLv3 = 13,
            ppSaveAsJPG = 17,
            ppSaveAsMetaFile = 15,
            ppSaveAsOpenXMLAddin = 30,
            ppSaveAsOpenXMLPresentation = 24,
            ppSaveAsOpenXMLPresentationMacroEnabled = 25,
            ppSaveAsOpenXMLShow = 28,
            ppSaveAsOpenXMLShowMacroEnabled = 29,
            ppSaveAsOpenXMLTemplate = 26,
            ppSaveAsOpenXMLTemplateMacroEnabled = 27,
            ppSaveAsOpenXMLTheme = 31,
            ppSaveAsPDF = 32,
            ppSaveAsPNG = 18,
            [TypeLibVar(TypeLibVarFlags.FHidden)]
            ppSaveAsPowerPoint3 = 4,
            [TypeLibVar(TypeLibVarFlags.FHidden)]
            ppSaveAsPowerPoint4 = 3,
            [TypeLibVar(TypeLibVarFlags.FHidden)]
            ppSaveAsPowerPoint4FarEast = 10,
            [TypeLibVar(TypeLibVarFlags.FHidden)]
            ppSaveAsPowerPoint7 = 2,
            ppSaveAsPresentation = 1,
            [TypeLibVar(TypeLibVarFlags.FHidden)]
            ppSaveAsPresForReview = 22,
            ppSaveAsRTF = 6,
            ppSaveAsShow = 7,
            ppSaveAsTemplate = 5,
            ppSaveAsTIF = 21,
            ppSaveAsWebArchive = 20,
            ppSaveAsXMLPresentation = 34,
            ppSaveAsXPS = 33
        }
        /// <summary>
        /// Presentation-application helper. Setting Visible has its own try, so a refusal is only
        /// logged and conversion continues. Presentations.Open takes four positional arguments with
        /// only the path set, and the PDF is produced by SaveAs with the PDF format code rather
        /// than by an export call.
        /// </summary>
        private static ErrorMsgData ConvertPDFByPPTApp(string srcFilePath, string pdfFilePath, ref Type appType, ref Object appObj)
        {
            ErrorMsgData errMsg = TGErrorMsg.TG_OK;
            Object docObject = null;
            Object[] paramArry = null;
            try
            {
                try
                {
                    paramArry = new object[1];
                    paramArry[0] = 0;    //不可见

                    appType.InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty, null, appObj, paramArry);
                }
                catch (Exception exp)
                {
                    tgLog.logWrite(exp);
                }

                Object pres = appType.InvokeMember("Presentations", System.Reflection.BindingFlags.GetProperty, null, appObj, null);

                paramArry = new object[4];

                paramArry[0] = srcFilePath;

                for (int i = 1; i < paramArry.Length; ++i)
                {
                    paramArry[i] = System.Reflection.Missing.Value;
                }

                docObject = appType.InvokeMember("Open", System.Reflection.BindingFlags.InvokeMethod, null, pres, paramArry);

                paramArry = new object[3];
                paramArry[0] = pdfFilePath;
                paramArry[1] = PpSaveAsFileType.ppSaveAsPDF;

                for (int i = 2; i < paramArry.Length; ++i)
                {
                    paramArry[i] = System.Reflection.Missing.Value;
                }

                appType.InvokeMember("SaveAs", System.Reflection.BindingFlags.InvokeMethod, null, docObject, paramArry);
            }
            catch (Exception exp)
            {
                tgLog.logWrite(exp);
                errMsg = TGErrorMsg.TG_CONVERT_OT_PDF_FAILED;
            }
            finally
            {
                // Close and Quit are called without arguments whenever their object was obtained;
                // an exception from either reaches ConvertPPTToPDF's catch.
                if (docObject != null)
                {
                    appType.InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, docObject, null);
                    docObject = null;
                }

                if (appObj != null)
                {
                    appType.InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, appObj, null);
                    appObj = null;
                }
            }

            return errMsg;
        }

        /// <summary>
        /// 将PPT档转换成PDF档
        /// </summary>
        /// <param name="srcFilePath"></param>
        /// <param name="pdfFilePath"></param>
        /// <returns></returns>
        public static ErrorMsgData ConvertPPTToPDF(string srcFilePath, string pdfFilePath)
        {
            // Uses the same ProgID probing as the other converters: the second entry is tried only
            // when the first fails to resolve or create an instance.
            ErrorMsgData errMsg = TGErrorMsg.TG_OK;

            Object appObj = null;
            Type appType = null;

            // wps 有PDF 插件时  存放插件名称，没插件不能转格式
            string[] appProgIDList = new string[] { "PowerPoint.Application", "Kwpp.Application" };

            try
            {
                int i;
                for (i = 0; i < appProgIDList.Length; ++i)
                {
                    errMsg = GetApplication(appProgIDList[i], ref appType, ref appObj);

                    if (errMsg.errorCode == TGErrorMsg.TG_OK.errorCode)
                    {
                        break;
                    }
                }

                if (errMsg.errorCode == TGErrorMsg.TG_OK.errorCode)
                {
                    errMsg = TGPDFConvert.ConvertPDFByPPTApp(srcFilePath, pdfFilePath, ref appType, ref appObj);
                }
            }
            catch (Exception exp)
            {
                errMsg = TGErrorMsg.GetErrorMsg(exp);
            }

            return errMsg;
        }
        #endregion
    }
}
