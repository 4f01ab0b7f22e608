/*
 * Builds a PDF file in which each page shows one picture, scaled to fit the page inside its
 * margins. Callers run CreatePDFInit once to open the document and its output file, then
 * CreatePDFUpdate once per page with an XML description, then CreatePDFFinish to close everything.
 * Those three calls share the open iTextSharp document, its writer and the default page size
 * stored at init. For each page, the nested TGPageInfo parses and range-checks the XML.
 * PicToConvert runs only when the page asks for grey or rotation, and redraws the picture into a
 * new bitmap. The public methods catch exceptions and return a numeric error code instead.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

using System.Xml;

namespace CaltaLio
{
    class TGCreatePDF
    {
        /// <summary>
        /// Settings for one page, parsed from XML. Fields not present in the XML keep the defaults
        /// below, and the page size starts from the size given at init.
        /// </summary>
        private class TGPageInfo
        {
            public static readonly int PAGE_INFO_TYPE_PIC = 1;  //按照图片生成时的页面类型

            /// <summary>
            /// Equal keeps the aspect ratio by using the smaller of the width and height factors
            /// for both axes, while stretch fills the area inside the margins on each axis
            /// separately.
            /// </summary>
            public static readonly int PIC_SCALE_EQUAL = 0;     //使用原比例缩放
            public static readonly int PIC_SCALE_STRETCH = 1;   //拉伸

            /// <summary>
            /// The bound is exclusive, so LoadByXML accepts rotations from 0 through 359.
            /// </summary>
            public static readonly int PIC_MAX_ROTATE = 360;    //图片可旋转的最大角度

            public string picPath;

            public int picScaleType = PIC_SCALE_EQUAL;  //图片缩放模式（默认使用原比例缩放）
            public int picRotate = 0;                   //图片顺时针旋转角度（默认不旋转）

            public float marginLeft = 0;
            public float marginRight = 0;
            public float marginTop = 0;
            public float marginBottom = 0;

            /// <summary>
            /// Only 0 or 1 pass validation, and 1 is the one value that triggers grey conversion.
            /// </summary>
            public int picIsToGray = 0;                 //图片是否需要灰度处理（默认不灰度处理）
            public int type = PAGE_INFO_TYPE_PIC;              //页面类型（默认为图片方式）

            public float pageWidth;
            public float pageHeight;
            
            public TGPageInfo(float width, float height)
            {
                pageWidth = width;
                pageHeight = height;
            }

            private float ConvAndCheckMargin(string strMargin)
            {
                float fMargin = (float)Convert.ToDouble(strMargin);
                if (0 > fMargin)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                }

                return fMargin;
            }


            /// <summary>
            /// Fills the fields from XML such as a root holding type 1 and a pic element with path,
            /// and optionally pageWidth, pageHeight, scaleType, rotate, margin and isToGray. It
            /// returns false instead of throwing. Any exception from parsing or a failed check is
            /// caught, and the input and exception are logged.
            /// </summary>
            public bool LoadByXML(string pageInfo)
            {
                bool isOk = false;

                try
                {
                    XmlElement root = null;
                    XmlDocument pageInfoDoc = new XmlDocument();
                    // With no resolver, DTDs and external entities named in the XML are not
                    // fetched while parsing.
                    pageInfoDoc.XmlResolver = null;

                    pageInfoDoc.LoadXml(pageInfo);
                    root = pageInfoDoc.DocumentElement;

                    string text = XmlUtil.GetElementText(root, "type");
                    // Only picture pages exist, so the type text must equal "1" exactly. A missing
                    // type is rejected too.
                    if (string.IsNullOrEmpty(text)
                        || text.CompareTo(PAGE_INFO_TYPE_PIC.ToString()) != 0)
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                    }

                    XmlElement objPic = XmlUtil.GetElement(root, "pic");
                    if (null == objPic)
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                    }

                    this.picPath = XmlUtil.GetElementText(objPic, "path");
                    if (string.IsNullOrEmpty(picPath))
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                    }

                    // The page size is read before the margins, so the margin check below compares
                    // against the size this page will actually use.
                    text = XmlUtil.GetElementText(objPic, "pageWidth");
                    if (!string.IsNullOrEmpty(text))
                    {
                        this.pageWidth = (float)Convert.ToDouble(text);
                    }

                    text = XmlUtil.GetElementText(objPic, "pageHeight");
                    if (!string.IsNullOrEmpty(text))
                    {
                        this.pageHeight = (float)Convert.ToDouble(text);
                    }

                    text = XmlUtil.GetElementText(objPic, "scaleType");
                    if (!string.IsNullOrEmpty(text))
                    {
                        this.picScaleType = Convert.ToInt32(text);
                        if (PIC_SCALE_EQUAL != picScaleType
                            && PIC_SCALE_STRETCH != picScaleType)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                        }
                    }

                    text = XmlUtil.GetElementText(objPic, "rotate");
                    if (!string.IsNullOrEmpty(text))
                    {
                        this.picRotate = Convert.ToInt32(text);
                        if (0 > this.picRotate || PIC_MAX_ROTATE <= this.picRotate)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                        }
                    }

                    text = XmlUtil.GetElementText(objPic, "margin");
                    if (!string.IsNullOrEmpty(text))
                    {
                        // Expects exactly four comma-separated values in the order left, right,
                        // top, bottom, for example "10,10,20,20".
                        string[] margins = text.Split(',');
                        if (4 != margins.Length)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                        }

                        this.marginLeft = ConvAndCheckMargin(margins[0]);
                        this.marginRight = ConvAndCheckMargin(margins[1]);
                        this.marginTop = ConvAndCheckMargin(margins[2]);
                        this.marginBottom = ConvAndCheckMargin(margins[3]);

                        // The margins must leave a positive drawing area. For example, on a
                        // 595-wide page, margins of 300 and 295 add up to 595 and are rejected.
                        if (this.marginLeft + this.marginRight >= this.pageWidth
                            || this.marginTop + this.marginBottom >= this.pageHeight)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                        }
                    }

                    text = XmlUtil.GetElementText(objPic, "isToGray");
                    if (!string.IsNullOrEmpty(text))
                    {
                        this.picIsToGray = Convert.ToInt32(text);
                        if (0 != picIsToGray
                            && 1 != picIsToGray)
                        {
                            TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                        }
                    }

                    // This is reached only if every check above passed without an exception.
                    isOk = true;
                }
                catch (Exception e)
                {
                    tgLog.logWrite(pageInfo);
                    tgLog.logWrite(e);
                }

                return isOk;
            }

        }

        
        /// <summary>
        /// These are created by CreatePDFInit, written to by CreatePDFUpdate and closed by
        /// CreatePDFFinish. CreatePDFUpdate checks that both exist and that the document is open.
        /// </summary>
        private iTextSharp.text.Document m_Doc = null;               //用于生成PDF文档
        private iTextSharp.text.pdf.PdfWriter m_PdfWriter = null;    //PDF文档写入类

        /// <summary>
        /// The default page size passed to each new TGPageInfo. A page's XML can override it.
        /// </summary>
        private float m_PageWidth;
        private float m_PageHeight;


        /// <summary>
        /// Loads the picture from disk and draws it, optionally rotated and or greyed, into a new
        /// bitmap large enough to hold the rotated result. The caller owns and disposes the
        /// returned bitmap. The source image, Graphics and ImageAttributes are always disposed in
        /// the finally block.
        /// </summary>
        private Image PicToConvert(string picPath, int isToGray, int rotateAngle)
        {
            Image resultImg = null;
            Graphics graph = null;
            Image image = null;
            ImageAttributes imageAttr = null;

            try
            {
                image = Image.FromFile(picPath);
                // Get the image’s original width and height
                int originalWidth = image.Width;
                int originalHeight = image.Height;

                int rotateWidth = image.Width;    //原始图片的宽
                int rotateHeight = image.Height;  //原始图片的高

                // The page XML allows 0 to 359 only; a whole turn would reduce to 0 and take the unrotated path below.
                rotateAngle = rotateAngle % 360;
                // Computes the bounding box of the rotated picture. Max(|x-y|,|x+y|) equals
                // |x|+|y|, so the width is |w·cos|+|h·sin|. For a 100x50 picture at 90 degrees,
                // the width is about 50 and the height about 100.
                if (0 != rotateAngle)
                {
                    double angle = rotateAngle * Math.PI / 180.0;  //将角度转换为弧度(Math具里需要使用弧度制)
                    double a = Math.Cos(angle);
                    double b = Math.Sin(angle);
                
                    //目标矩阵的宽，必然为最长的两个顶点间的边线
                    rotateWidth = (int)Math.Max(Math.Abs(originalWidth * a - originalHeight * b),
                                                Math.Abs(originalWidth * a + originalHeight * b));
                    rotateHeight = (int)Math.Max(Math.Abs(originalWidth * b - originalHeight * a),
                                                Math.Abs(originalWidth * b + originalHeight * a));
                }
                
                // create a new Bitmap the size of the new image
                resultImg = new Bitmap(rotateWidth, rotateHeight);
                // create a graphic object to do the drawing work
                graph = Graphics.FromImage(resultImg);

                // Without rotation, the picture is drawn one-to-one at the origin of a bitmap of
                // the same size.
                Rectangle imageRect = new Rectangle(0, 0, originalWidth, originalHeight);               

                if (0 != rotateAngle)
                {
                    //设置高质量插值法
                    graph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                    graph.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                    // Places the picture so its centre matches the centre of the bigger bitmap. In
                    // the 100x50 at 90 degrees case, the offset is (-25, 25), and both centres
                    // land on (25, 50). The offset can be negative.
                    Point originalCenter = new Point((rotateWidth - originalWidth) / 2, 
                                                        (rotateHeight - originalHeight) / 2);
                    imageRect = new Rectangle(originalCenter.X, originalCenter.Y, 
                                                originalWidth, originalHeight);

                    Point center = new Point(imageRect.X + imageRect.Width / 2,
                                                imageRect.Y + imageRect.Height / 2);
                    // Moving the origin to that centre, rotating, then moving back makes the
                    // rotation turn about the picture's centre rather than the bitmap's corner.
                    // The rotation angle is 360 minus the requested angle.
                    graph.TranslateTransform(center.X, center.Y);
                    graph.RotateTransform(360 - rotateAngle);
                    graph.TranslateTransform(-center.X, -center.Y);
                }
                
                // Created on every call so DrawImage always gets an attributes object, which stays
                // empty unless grey is requested.
                imageAttr = new ImageAttributes();
                //图片只需要转灰度图
                if (1 == isToGray)
                {
                    //ImageAttributes类包含在将位图和图元文件着色和绘制到绘图图面时使用的图像属性信息
                    ColorMatrix grayColorMatrix = new ColorMatrix(new float[][] { 
                            new float[]{0.3f, 0.3f, 0.3f, 0, 0},
                            new float[]{0.59f, 0.59f, 0.59f, 0, 0},
                            new float[]{0.11f, 0.11f, 0.11f, 0, 0},
                            new float[]{0,0,0,1,0},
                            new float[]{0,0,0,0,1}});
                    // Each output red, green and blue channel becomes 0.3·R + 0.59·G + 0.11·B of
                    // the input. Alpha is kept, so transparency survives the grey conversion.
                    imageAttr.SetColorMatrix(grayColorMatrix);
                }

                // draw the source image to the new bitmap complete with graphics unit
                graph.DrawImage(image, imageRect,
                    0, 0, originalWidth, originalHeight,
                    GraphicsUnit.Pixel,
                    imageAttr);

                // The transform only matters while drawing. Resetting it leaves no rotation on the
                // Graphics before disposal.
                graph.ResetTransform();
            }
            catch (Exception e)
            {
                if (null != resultImg)
                {
                    resultImg.Dispose();
                }
                tgLog.logWrite(e);
                TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_PIC_CONVERT_FAILED);
            }
            finally
            {
                // clean up to release resources
                if (null != graph)
                {
                    graph.Dispose();
                }
                if (null != imageAttr)
                {
                    imageAttr.Dispose();
                }
                if (null != image)
                {
                    image.Dispose();
                }
            }
 
            return resultImg;
        }


        //接口
        public int CreatePDFInit(string filePath, float pageWidth, float pageHeight)
        {
            ErrorMsgData errInfo = TGErrorMsg.TG_OK;

            // Closes any document still open from an earlier run before starting a new one. Its
            // returned code is ignored.
            CreatePDFFinish();
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_PARAM_IS_EMPTY);
                }

                // The file write check runs before the file stream is created with
                // FileMode.Create, which truncates an existing file.
                TGUtils.CheckFileWritePower(filePath, true, true);
                m_Doc = new iTextSharp.text.Document(
                                            new iTextSharp.text.Rectangle(
                                            pageWidth, pageHeight));
                m_PdfWriter = iTextSharp.text.pdf.PdfWriter.GetInstance(m_Doc,
                    new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write));
                // The document must be open before CreatePDFUpdate will accept pages.
                m_Doc.Open();

                m_PageWidth = pageWidth;
                m_PageHeight = pageHeight;
            }
            catch (Exception e)
            {
                errInfo = TGErrorMsg.GetErrorMsg(e);
            }

            return errInfo.errorCode;
        }

        /// <summary>
        /// Adds one page holding the picture described by the XML. It returns an error code if init
        /// has not run, the XML fails validation, or the picture file is missing.
        /// </summary>
        public int CreatePDFUpdate(string pageInfo)
        {
            ErrorMsgData errInfo = TGErrorMsg.TG_OK;

            try
            {
                if (string.IsNullOrEmpty(pageInfo))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_PARAM_IS_EMPTY);
                }

                if (null == m_Doc || !m_Doc.IsOpen() || null == m_PdfWriter)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INTERFACENOTINIT);
                }

                TGPageInfo objPageInfo = new TGPageInfo(m_PageWidth, m_PageHeight);
                if (!objPageInfo.LoadByXML(pageInfo))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_INVALID_VALUE);
                }

                if (!System.IO.File.Exists(objPageInfo.picPath))
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_FILE_ISNOT_EXISTS);
                }

                iTextSharp.text.Image img = null;
                // The picture goes through PicToConvert only when grey or rotation is requested,
                // and the result is embedded as PNG. Otherwise iTextSharp reads the file directly.
                if (1 == objPageInfo.picIsToGray
                    || objPageInfo.picRotate != 0)
                {
                    using (Image backgroup = PicToConvert(objPageInfo.picPath, objPageInfo.picIsToGray, objPageInfo.picRotate))
                    {
                        img = iTextSharp.text.Image.GetInstance(backgroup, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                else
                {
                    img = iTextSharp.text.Image.GetInstance(objPageInfo.picPath);
                }

                
                float marginWidth = objPageInfo.marginLeft + objPageInfo.marginRight;
                float marginHeight = objPageInfo.marginTop + objPageInfo.marginBottom;

                // Scale factors map the picture onto the area inside the margins. For a 595x842
                // page with no margins and a 1000x500 picture, the factors are 0.595 and 1.684.
                float scalePercentWidth = (objPageInfo.pageWidth - marginWidth) / img.Width;
                float scalePercentHeight = (objPageInfo.pageHeight - marginHeight) / img.Height;

                if (TGPageInfo.PIC_SCALE_EQUAL == objPageInfo.picScaleType)
                {
                    // Equal scaling takes the smaller factor for both axes, so the 1000x500
                    // example becomes 595x297.5. Stretch would make it 595x842.
                    float scalePercent = scalePercentWidth < scalePercentHeight ? scalePercentWidth : scalePercentHeight;
                    scalePercentWidth = scalePercentHeight = scalePercent;
                }

                float realWidth = img.Width * scalePercentWidth;
                float realHeight = img.Height * scalePercentHeight;

                img.ScaleAbsolute(realWidth, realHeight);

                // The margins and size are set before NewPage so they apply to the page NewPage
                // starts, which is where the picture is added.
                m_Doc.SetMargins(objPageInfo.marginLeft, objPageInfo.marginRight,
                            objPageInfo.marginTop, objPageInfo.marginBottom);
                m_Doc.SetPageSize(new iTextSharp.text.Rectangle(objPageInfo.pageWidth, objPageInfo.pageHeight));

                m_Doc.NewPage();
                m_Doc.Add(img);
            }
            catch (Exception e)
            {
                errInfo = TGErrorMsg.GetErrorMsg(e);
            }

            return errInfo.errorCode;
        }

        /// <summary>
        /// Closes the document and then the writer, and is safe to call when nothing was opened. If
        /// closing throws, both fields are cleared so a later call does not retry them.
        /// </summary>
        public int CreatePDFFinish()
        {
            ErrorMsgData errInfo = TGErrorMsg.TG_OK;

            try
            {
                if (null != m_Doc 
                    && m_Doc.IsOpen())
                {
                    m_Doc.Close();
                }
                if (null != m_PdfWriter)
                {
                    m_PdfWriter.Close();
                }
            }
            catch (Exception e)
            {
                m_Doc = null;
                m_PdfWriter = null;
                errInfo = TGErrorMsg.GetErrorMsg(e);
            }
            finally
            {
                // Runs whatever the outcome, forcing a collection and waiting for pending
                // finalizers before returning.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            return errInfo.errorCode;
        }
    }
}
