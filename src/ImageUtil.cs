/*
 * Prepares seal images for stamping into PDFs. A base64 image is decoded, optionally overlaid with
 * a text or image watermark, faded by an alpha colour matrix, and then either wrapped whole as one
 * iTextSharp image or cut into equal vertical strips, one per seal count. DrawWaterMark replaces
 * the caller's image through its ref parameter. GetImage draws the watermark before fading, so the
 * overlay fades together with the seal. GetImageAttributes supplies the alpha matrix both for the
 * seal and for image watermarks, and each strip is also re-encoded as PNG base64 and appended to a
 * caller-supplied string.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;

using iTextSharp.text.pdf;
using CaltaLio.seal;

namespace CaltaLio
{
    class ImageUtil
    {
        /// <summary>
        /// 根据透明度
        /// </summary>
        /// <param name="alpha">透明度  0-255</param>
        /// <returns></returns>
        private static System.Drawing.Imaging.ImageAttributes GetImageAttributes(int alpha)
        {
            // Scales only the alpha channel: the fourth diagonal entry multiplies each pixel's
            // alpha by alpha/255 and leaves colour unchanged. For example, alpha 128 gives about
            // 0.502, which halves opacity. 255 leaves the image as it is, 0 makes it fully
            // transparent, and values above 255 give a factor above 1.
            float transparency = alpha / 255.0f;
            float[][] colorMatrixElements = {
			    new float[]{1.0f,	0.0f,	0.0f,	0.0f,	0.0f},
			    new float[]{0.0f,	1.0f,	0.0f,	0.0f,	0.0f},
			    new float[]{0.0f,	0.0f,	1.0f,	0.0f,	0.0f},
			    new float[]{0.0f,	0.0f,	0.0f,	transparency,	0.0f},
			    new float[]{0.0f,	0.0f,	0.0f,	0.0f,	1.0f}
		    };
            ColorMatrix colorMatrix = new ColorMatrix(colorMatrixElements);
            ImageAttributes imgAttrs = new ImageAttributes();
            imgAttrs.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

            return imgAttrs;
        }

        //根据大小，透明度等信息绘制bmp
        //srcX 和 srcY 为绘制时 X 轴和 Y 轴起点的偏移 

        public static Bitmap OpacityImage(System.Drawing.Image image, int width, int height, int srcX, int srcY, int alpha)
        {
            // Copies a width by height region starting at (srcX, srcY) into a new 32-bit ARGB
            // bitmap while applying the alpha fade. The ARGB format keeps the reduced alpha, and
            // destination and source sizes are equal, so nothing is scaled. The returned bitmap
            // belongs to the caller.
            System.Drawing.Imaging.ImageAttributes imgAttrs = GetImageAttributes(alpha);

            Bitmap img = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            Graphics G = Graphics.FromImage(img);
            G.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            G.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;

            G.DrawImage(image, new Rectangle(0, 0, width, height), srcX, srcY, width, height, GraphicsUnit.Pixel, imgAttrs);

            G.Dispose();

            return img;
        }

        /// <summary>
        /// 图片分割
        /// </summary>
        /// <param name="fullBmp"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="srcX"></param>
        /// <param name="srcY"></param>
        /// <returns></returns>
        private static System.Drawing.Bitmap DivisionBmp(Bitmap fullBmp, int width, int height, int srcX, int srcY)
        {
            // Same crop as OpacityImage without a colour matrix. GetImage uses it on the already
            // faded seal, so every strip keeps the faded alpha.
            Bitmap img = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            Graphics G = Graphics.FromImage(img);
            G.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            G.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;

            G.DrawImage(fullBmp, new Rectangle(0, 0, width, height), srcX, srcY, width, height, GraphicsUnit.Pixel);

            G.Dispose();

            return img;
        }


        /// <summary>
        /// Encodes the bitmap as PNG and returns the bytes as base64. On any exception the error is
        /// logged and an empty string is returned instead of throwing. Save leaves the stream at
        /// its end, which is why it is rewound before reading.
        /// </summary>
        public static string GetBitmapB64Str(Bitmap bmp)
        {
            string ret = "";
            try
            {
                Stream stm = new MemoryStream();
                if (stm != null)
                {
                    bmp.Save(stm, System.Drawing.Imaging.ImageFormat.Png);

                    Byte[] bmpBytes = new Byte[(int)stm.Length];

                    stm.Seek(0, SeekOrigin.Begin);
                    stm.Read(bmpBytes, 0, (int)stm.Length);

                    ret = System.Convert.ToBase64String(bmpBytes);

                    stm.Close();
                }
            }
            catch (Exception exp)
            {
                tgLog.logWrite(exp);

            }

            return ret;
        }


        /// <summary>
        /// 获取图片
        /// </summary>
        /// <param name="imgDataB64"></param>
        /// <returns></returns>
        public static List<iTextSharp.text.Image> GetImage(string imgDataB64, int sealOpacity, SES_WaterMark waterMark, int sealCount, ref string picB64Inf)
        {
            // Returns null when the base64 data is null or empty, when sealCount is below 1, or
            // when any step throws, with the exception logged. A null picB64Inf throws at its
            // Length check in the multi-strip branch, which the catch turns into a null result.
            // With one seal, picB64Inf is left unchanged.
            List<iTextSharp.text.Image> imageList = null;

            if (String.IsNullOrEmpty(imgDataB64) || sealCount < 1)
            {
                return null;
            }

            try
            {
                imageList = new List<iTextSharp.text.Image>();
                //取base64编码的签章图片
                byte[] bytes = Convert.FromBase64String(imgDataB64);
                MemoryStream ms = new MemoryStream(bytes, 0, bytes.Length);
                System.Drawing.Image image = System.Drawing.Image.FromStream(ms);

                // May dispose the decoded image and point it at a new watermarked bitmap, so image
                // is read only after this call.
                DrawWaterMark(ref image, waterMark, true);

                Bitmap sealedBmp = OpacityImage(image, image.Width, image.Height, 0, 0, sealOpacity);
                //分割章图按骑缝数据均分，充满章图最后一块
                if (1 == sealCount)
                {
                    iTextSharp.text.Image imgPdf = iTextSharp.text.Image.GetInstance(sealedBmp, ImageFormat.Png);

                    imageList.Add(imgPdf);
                }
                else
                {
                    // Strip width is the ceiling of width / sealCount, so the strips cover the
                    // whole seal. Example: width 100 and sealCount 3 give appendW 1 and divW 34.
                    // Strips start at 0, 34 and 68, and the last source rectangle runs two pixels
                    // past the right edge. Width 90 with 3 gives exactly 30.
                    int appendW = sealedBmp.Width % sealCount == 0 ? 0 : 1;
                    int divW = sealedBmp.Width / sealCount + appendW;

                    for (int i = 0; i < sealCount; ++i)
                    {
                        Bitmap smallerBmp = DivisionBmp(sealedBmp, divW, image.Height, i * divW, 0);

                        // Strip encodings are joined with '|', with no separator before the first
                        // entry when the incoming string is empty. A non-empty incoming string is
                        // extended rather than replaced.
                        if (0 < picB64Inf.Length)
                        {
                            picB64Inf += @"|";
                        }

                        picB64Inf += GetBitmapB64Str(smallerBmp);

                        iTextSharp.text.Image imgPdf = iTextSharp.text.Image.GetInstance(smallerBmp, ImageFormat.Png);

                        imageList.Add(imgPdf);

                        smallerBmp.Dispose();
                    }
                }

                sealedBmp.Dispose();
                image.Dispose();
                ms.Close();
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
                return null;
            }

            return imageList;
        }

        /// <summary>
        /// 为图片绘制水印
        /// </summary>
        /// <param name="image"></param>
        /// <param name="waterMark"></param>
        /// <param name="isSealWM"></param>
        public static void DrawWaterMark(ref System.Drawing.Image image, SES_WaterMark waterMark, bool isSealWM = true)
        {
            // 约定：2种情况下绘制图片水印
            // 1、印章有水印
            // 2、印章没有水印并且指定绘制页面水印
            if (null != waterMark && waterMark.IsUseWM)
            {
                // Runs only when a watermark object is given and IsUseWM is set; otherwise image
                // is left untouched. The original is drawn unscaled onto a same-size 32-bit ARGB
                // bitmap, and the overlay goes on top of it. A Type matching neither constant
                // yields a plain copy.
                int width = image.Width;
                int height = image.Height;

                Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                Graphics grap = Graphics.FromImage(bmp);
                try
                {
                    grap.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    grap.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;

                    grap.DrawImage(image, new Rectangle(0, 0, width, height), 0, 0, width, height, GraphicsUnit.Pixel);

                    if (waterMark.Type == SES_WaterMark.SES_WM_TYPE_Text)
                    {
                        DrawWMString(grap, width, height, waterMark);
                    }

                    if (waterMark.Type == SES_WaterMark.SES_WM_TYPE_Img)
                    {
                        DrawWMImage(grap, width, height, waterMark, isSealWM);
                    }
                }
                catch (Exception)
                {
                    // On failure the new bitmap is freed and the exception rethrown, so the
                    // caller's image is left as it was. The Graphics is released by finally either
                    // way.
                    bmp.Dispose();
                    throw;
                }
                finally
                {
                    grap.Dispose();
                }

                // Only after success is the original disposed and the ref parameter pointed at the
                // new bitmap. Any other reference to the old image is unusable from here on.
                image.Dispose();
                image = bmp;
            }
        }

        /// <summary>
        /// 绘制文字水印
        /// </summary>
        /// <param name="grap"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="waterMark"></param>
        private static void DrawWMString(Graphics grap, int width, int height, SES_WaterMark waterMark)
        {
            //字号范围
            int[] ftSize = new int[] { 90, 80, 70, 60, 50, 48, 46, 44, 42, 40, 38, 36, 34, 32, 30, 28, 26, 24, 22, 20, 18, 16, 14, 12, 10, 8, 6, 4 };

            // Tries font sizes from 90 down to 4 and keeps the first whose measured width,
            // truncated to an integer, is below the image width. The previous font is disposed at
            // each step, and if no size fits the loop ends at size 4 with its measurement.
            // Example: on a 200-pixel-wide image, a text measuring 230 at size 30 and 190 at size
            // 28 is drawn at 28.
            Font fnt = null;
            SizeF sizef = new SizeF();

            //获取适当的字号
            int i;
            for (i = 0; i < ftSize.Length; ++i)
            {
                if (null != fnt)
                {
                    fnt.Dispose();
                }
                fnt = new Font("Arial Black", ftSize[i], FontStyle.Bold);
                sizef = grap.MeasureString(waterMark.Content, fnt);
                if ((UInt16)sizef.Width < (UInt16)width)
                    break;
            }

            Brush brh = new SolidBrush(Color.FromArgb(waterMark.WmOpacity, waterMark.Red, waterMark.Green, waterMark.Blue));
            grap.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            // Centres the measured text. For width 200 and a text 190 wide, left is 5; a text
            // wider than the image gives a negative left.
            float left = (width - sizef.Width) / 2.0f;
            float top = (height - sizef.Height) / 2.0f;

            grap.DrawString(waterMark.Content, fnt, brh, left, top, StringFormat.GenericDefault);

            brh.Dispose();
            fnt.Dispose();
        }

        /// <summary>
        /// Draws nothing when ImgPath names no existing file. The watermark is scaled into a
        /// temporary transparent bitmap, its white pixels are keyed out, and the result is
        /// composited using the WmOpacity alpha fade.
        /// </summary>
        private static void DrawWMImage(Graphics grap, int width, int height, SES_WaterMark waterMark, bool isSealWM)
        {
            if (File.Exists(waterMark.ImgPath))
            {
                using (System.Drawing.Image imgWM = System.Drawing.Image.FromFile(waterMark.ImgPath))
                {
                    ImageAttributes imgAttrs = GetImageAttributes(waterMark.WmOpacity);

                    Bitmap img = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                    Graphics G = Graphics.FromImage(img);

                    // A seal watermark fills the central half in each direction: for a 200 by 100
                    // seal it is scaled to 100 by 50 and placed at (50, 25). A page watermark
                    // instead fills the whole area from the origin.
                    int stpX = width / 4;
                    int stpY = height / 4;
                    int drawW = width / 2;
                    int drawH = height / 2;

                    if (!isSealWM)// 绘制的是页面水印
                    {
                        stpX = 0;
                        stpY = 0;
                        drawW = width;
                        drawH = height;
                    }

                    G.DrawImage(imgWM, new Rectangle(0, 0, drawW, drawH), new Rectangle(0, 0, imgWM.Width, imgWM.Height), GraphicsUnit.Pixel);
                    G.Dispose();
                    // Keying out white stops the watermark's white background from covering the
                    // seal. Area outside the drawn box is already transparent in the new ARGB
                    // bitmap, and only the drawW by drawH corner is copied to the offset.
                    img.MakeTransparent(Color.White);

                    grap.DrawImage(img, new Rectangle(stpX, stpY, drawW, drawH), 0, 0, drawW, drawH, GraphicsUnit.Pixel, imgAttrs);

                    img.Dispose();
                    imgAttrs.Dispose();
                }
            }
        }
    }
}
