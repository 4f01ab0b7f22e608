/*
 * Stand-in for iTextSharp 5 (not the real library): an image XObject decoded to a System.Drawing picture
 * (DCT as it is; Flate or unfiltered samples of 1-8 bits in gray, RGB, CMYK, ICC based or indexed colours).
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace iTextSharp.text.pdf.parser
{
    public partial class PdfImageObject
    {
        private static readonly PdfName WIDTH = new PdfName("Width"), HEIGHT = new PdfName("Height"),
            BPC = new PdfName("BitsPerComponent"), COLORSPACE = new PdfName("ColorSpace");
        private readonly PdfDictionary dictionary;
        private readonly byte[] data;
        private readonly bool jpeg;

        /// <summary>Decodes the stream's general filters; a DCT picture is kept as it is, other picture filters are not read.</summary>
        public PdfImageObject(PRStream stream)
        {
            dictionary = stream;
            PdfObject f = stream.GetDirectObject(PdfName.FILTER);
            // Any picture filter other than DCT throws NotSupportedException here. iTextSharp's
            // class also reads CCITT and JPX pictures.
            foreach (PdfObject o in f as PdfArray ?? new PdfArray(f ?? PdfNull.PDFNULL))
            {
                string n = o is PdfName ? ((PdfName)o).Value : "";
                if (n == "DCTDecode" || n == "DCT") jpeg = true;
                else if (Array.IndexOf(new[] { "", "FlateDecode", "Fl", "LZWDecode", "LZW", "ASCIIHexDecode", "AHx", "ASCII85Decode", "A85", "Crypt" }, n) < 0)
                    throw new NotSupportedException("Image filter " + n);
            }
            data = PdfReader.GetStreamBytes(stream);
        }

        public PdfDictionary GetDictionary() { return dictionary; }

        public System.Drawing.Image GetDrawingImage()
        {
            if (jpeg) return System.Drawing.Image.FromStream(new MemoryStream(data));
            int w = dictionary.GetAsNumber(WIDTH).IntValue, h = dictionary.GetAsNumber(HEIGHT).IntValue;
            PdfNumber bpcNum = dictionary.GetAsNumber(BPC);
            int bpc = bpcNum == null ? 1 : bpcNum.IntValue, max = (1 << bpc) - 1;
            byte[] palette;
            int paletteComps;
            int comps = Components(dictionary.GetDirectObject(COLORSPACE), out palette, out paletteComps);
            int rowBits = (w * comps * bpc + 7) / 8 * 8;
            int[] argb = new int[w * h], c = new int[4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    long bit = (long)y * rowBits + (long)x * comps * bpc;
                    int n = comps;
                    if (palette != null)
                    {
                        int idx = Sample(data, bit, bpc) * paletteComps;
                        for (n = 0; n < paletteComps; n++) c[n] = idx + n < palette.Length ? palette[idx + n] : 0;
                    }
                    else for (int k = 0; k < comps; k++) c[k] = Sample(data, bit + k * bpc, bpc) * 255 / max;
                    if (n == 1) c[1] = c[2] = c[0];
                    else if (n == 4) for (int k = 0; k < 3; k++) c[k] = (255 - c[k]) * (255 - c[3]) / 255;
                    argb[y * w + x] = unchecked((int)0xFF000000) | c[0] << 16 | c[1] << 8 | c[2];
                }
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++) Marshal.Copy(argb, y * w, bd.Scan0 + y * bd.Stride, w);
            bmp.UnlockBits(bd);
            return bmp;
        }

        private static int Sample(byte[] d, long bit, int bpc)
        {
            if (bpc == 8) return bit / 8 < d.Length ? d[bit / 8] : 0;
            int v = 0;
            for (int i = 0; i < bpc; i++, bit++) v = v << 1 | (bit / 8 < d.Length ? d[bit / 8] >> (int)(7 - bit % 8) & 1 : 0);
            return v;
        }

        /// <summary>Samples per pixel; for an indexed space 1, with the palette and the base space's components.</summary>
        private static int Components(PdfObject cs, out byte[] palette, out int paletteComps)
        {
            palette = null;
            paletteComps = 0;
            PdfArray a = cs as PdfArray;
            PdfName name = a != null && a.Size > 0 ? a.GetAsName(0) : cs as PdfName;
            string n = name == null ? "DeviceGray" : name.Value;
            if ((n == "Indexed" || n == "I") && a.Size > 3)
            {
                byte[] unused;
                int unusedComps;
                paletteComps = Components(a.GetDirectObject(1), out unused, out unusedComps);
                PdfObject lookup = a.GetDirectObject(3);
                palette = lookup is PRStream ? PdfReader.GetStreamBytes((PRStream)lookup) : ((PdfString)lookup).GetOriginalBytes();
                return 1;
            }
            if (n == "ICCBased" && a.Size > 1)
            {
                PdfNumber k = ((PdfDictionary)a.GetDirectObject(1)).GetAsNumber(PdfName.N);
                return k == null ? 3 : k.IntValue;
            }
            return n == "DeviceRGB" || n == "RGB" || n == "CalRGB" ? 3 : n == "DeviceCMYK" || n == "CMYK" ? 4 : 1;
        }
    }
}
