/*
 * Stand-in for iTextSharp 5 (not the real library): a picture to be placed in a PDF. JPEG files are
 * kept as they are (DCTDecode); other pictures are read through System.Drawing into 8-bit RGB
 * samples, with transparency kept as a soft mask.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using iTextSharp.text.pdf;

namespace iTextSharp.text
{
    public partial class Image : Rectangle
    {
        private float absoluteX = float.NaN, absoluteY = float.NaN;
        private float scaledWidth, scaledHeight;
        private PdfStream xobject;
        internal PdfIndirectReference XObjectRef;
        internal PdfWriter XObjectWriter;

        protected Image(int width, int height) : base(width, height)
        {
            scaledWidth = width;
            scaledHeight = height;
        }

        public static Image GetInstance(string filename)
        {
            byte[] data = File.ReadAllBytes(filename);
            // Only a leading FF D8 marks a JPEG here; every other file goes through System.Drawing
            // into Flate RGB samples, whereas iTextSharp reads PNG, GIF, TIFF, BMP and others with
            // its own decoders.
            if (data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8) return FromJpeg(data);
            using (MemoryStream ms = new MemoryStream(data))
            using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms))
                return GetInstance(img, null);
        }

        private static Image FromJpeg(byte[] data)
        {
            int pos = 2, width = 0, height = 0, components = 3;
            while (pos + 9 < data.Length)
            {
                if (data[pos] != 0xFF) { pos++; continue; }
                int marker = data[pos + 1];
                int len = (data[pos + 2] << 8) | data[pos + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = (data[pos + 5] << 8) | data[pos + 6];
                    width = (data[pos + 7] << 8) | data[pos + 8];
                    components = data[pos + 9];
                    break;
                }
                pos += 2 + len;
            }
            if (width == 0) throw new IOException("Not a readable JPEG picture.");
            Image image = new Image(width, height);
            PdfStream s = new PdfStream(data);
            s.Put(PdfName.FILTER, PdfName.DCTDECODE);
            s.Put(PdfName.COLORSPACE, components == 1 ? PdfName.DEVICEGRAY : components == 4 ? PdfName.DEVICECMYK : PdfName.DEVICERGB);
            if (components == 4) s.Put(PdfName.DECODE, new PdfArray(new float[] { 1, 0, 1, 0, 1, 0, 1, 0 }));
            image.xobject = s;
            return image;
        }

        /// <summary>A picture from System.Drawing; the format is not needed, the samples are taken as they are.</summary>
        public static Image GetInstance(System.Drawing.Image picture, ImageFormat format)
        {
            // iTextSharp saves the picture in the given format and reads those bytes back, so the
            // format decides the encoding there; here the format is ignored and every picture
            // becomes RGB samples.
            int w = picture.Width, h = picture.Height;
            byte[] rgb = new byte[w * h * 3], alpha = new byte[w * h];
            bool transparent = false;
            using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    g.DrawImage(picture, new System.Drawing.Rectangle(0, 0, w, h), 0, 0, w, h, GraphicsUnit.Pixel);
                }
                BitmapData bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] px = new byte[bd.Stride * h];
                System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, px, 0, px.Length);
                bmp.UnlockBits(bd);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int p = y * bd.Stride + x * 4, i = y * w + x;
                        rgb[i * 3] = px[p + 2]; rgb[i * 3 + 1] = px[p + 1]; rgb[i * 3 + 2] = px[p];
                        alpha[i] = px[p + 3];
                        if (px[p + 3] != 255) transparent = true;
                    }
            }
            Image image = new Image(w, h);
            image.xobject = Samples(rgb, w, h, PdfName.DEVICERGB);
            if (transparent) image.xobject.Put(PdfName.SMASK, Samples(alpha, w, h, PdfName.DEVICEGRAY));
            return image;
        }

        private static PdfStream Samples(byte[] data, int w, int h, PdfName colorSpace)
        {
            PdfStream s = new PdfStream(data);
            s.FlateCompress();
            s.Put(PdfName.COLORSPACE, colorSpace);
            s.Put(PdfName.WIDTH, new PdfNumber(w));
            s.Put(PdfName.HEIGHT, new PdfNumber(h));
            s.Put(PdfName.BITSPERCOMPONENT, new PdfNumber(8));
            return s;
        }

        /// <summary>The image XObject; a soft mask in it is written as an object of its own.</summary>
        internal PdfIndirectReference GetXObject(PdfWriter writer)
        {
            if (XObjectRef != null && XObjectWriter == writer) return XObjectRef;
            PdfStream s = new PdfStream(xobject.GetRawBytes());
            s.PutAll(xobject);
            s.Put(PdfName.TYPE, PdfName.XOBJECT);
            s.Put(PdfName.SUBTYPE, PdfName.IMAGE);
            s.Put(PdfName.WIDTH, new PdfNumber((int)Width));
            s.Put(PdfName.HEIGHT, new PdfNumber((int)Height));
            if (s.Get(PdfName.BITSPERCOMPONENT) == null) s.Put(PdfName.BITSPERCOMPONENT, new PdfNumber(8));
            PdfStream mask = xobject.Get(PdfName.SMASK) as PdfStream;
            if (mask != null)
            {
                PdfStream m = new PdfStream(mask.GetRawBytes());
                m.PutAll(mask);
                m.Put(PdfName.TYPE, PdfName.XOBJECT);
                m.Put(PdfName.SUBTYPE, PdfName.IMAGE);
                s.Put(PdfName.SMASK, writer.AddToBody(m));
            }
            XObjectWriter = writer;
            XObjectRef = writer.AddToBody(s);
            return XObjectRef;
        }

        public float ScaledWidth { get { return scaledWidth; } }
        public float ScaledHeight { get { return scaledHeight; } }
        public float AbsoluteX { get { return absoluteX; } }
        public float AbsoluteY { get { return absoluteY; } }
        public float RotationDegrees { get; set; }

        public void ScaleAbsolute(float newWidth, float newHeight)
        {
            scaledWidth = newWidth;
            scaledHeight = newHeight;
        }

        public void SetAbsolutePosition(float absoluteX, float absoluteY)
        {
            this.absoluteX = absoluteX;
            this.absoluteY = absoluteY;
        }

        /// <summary>The matrix that draws the unit square image scaled and turned by RotationDegrees,
        /// with the turned picture's bounding box at the absolute position.</summary>
        internal float[] GetMatrix()
        {
            double a = RotationDegrees * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
            float[] m = { (float)(scaledWidth * cos), (float)(scaledWidth * sin), (float)(-scaledHeight * sin), (float)(scaledHeight * cos), 0, 0 };
            float minX = Math.Min(Math.Min(0, m[0]), Math.Min(m[2], m[0] + m[2]));
            float minY = Math.Min(Math.Min(0, m[1]), Math.Min(m[3], m[1] + m[3]));
            m[4] = absoluteX - minX;
            m[5] = absoluteY - minY;
            return m;
        }
    }
}
