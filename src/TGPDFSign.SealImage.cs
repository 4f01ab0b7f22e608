/*
 * Merges a seal image with an optional grayscale mask into a 32-bit ARGB bitmap one pixel at a
 * time, then saves it as PNG and returns the bytes as Base64. Without a mask each pixel keeps its
 * own alpha; with a mask, the mask's red channel becomes the alpha.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CaltaLio
{
    public partial class TGPDFSign
    {
        /// <summary>
        /// 将从PDF读出的印章图片与其软蒙版合成为带透明度的PNG，返回Base64字符串
        /// </summary>
        /// <param name="image">印章图片</param>
        /// <param name="mask">软蒙版（灰度，作为透明度），可为null</param>
        private static string ImageToBase64(System.Drawing.Image image, System.Drawing.Image mask)
        {
            // Copying into a Bitmap lets GetPixel work on any Image, whatever its type.
            Bitmap src = new Bitmap(image);
            Bitmap result = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            // The mask is scaled to the image size, so GetPixel(x, y) stays in range even when the
            // mask was stored at another resolution.
            Bitmap alpha = null == mask ? null : new Bitmap(mask, src.Width, src.Height);
            for (int y = 0; y < src.Height; y++)
            {
                for (int x = 0; x < src.Width; x++)
                {
                    Color c = src.GetPixel(x, y);
                    // A gray mask has equal channels, so its red value is its gray level. For
                    // example, a mask pixel of 0 makes the result pixel fully transparent.
                    int a = null == alpha ? c.A : alpha.GetPixel(x, y).R;
                    result.SetPixel(x, y, Color.FromArgb(a, c.R, c.G, c.B));
                }
            }
            using (MemoryStream ms = new MemoryStream())
            {
                result.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
