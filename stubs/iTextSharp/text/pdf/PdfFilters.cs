/*
 * Stand-in for iTextSharp 5 (not the real library): the stream filters the readers and writers need
 * (Flate with PNG/TIFF predictors, ASCIIHex, ASCII85, LZW).
 */
using System;
using System.IO;
using System.IO.Compression;

namespace iTextSharp.text.pdf
{
    public static class PdfFilters
    {
        public static byte[] FlateEncode(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16)); ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
            return ms.ToArray();
        }

        /// <summary>Inflates zlib (or raw deflate) data; what could be read before damaged data is kept.</summary>
        public static byte[] FlateDecode(byte[] data)
        {
            int start = (data.Length > 2 && (data[0] & 0x0F) == 8 && ((data[0] << 8) | data[1]) % 31 == 0) ? 2 : 0;
            MemoryStream outMs = new MemoryStream();
            try
            {
                using (DeflateStream ds = new DeflateStream(new MemoryStream(data, start, data.Length - start), CompressionMode.Decompress))
                {
                    byte[] buf = new byte[8192];
                    int n;
                    while ((n = ds.Read(buf, 0, buf.Length)) > 0) outMs.Write(buf, 0, n);
                }
            }
            catch (Exception)
            {
                if (outMs.Length == 0) throw;
            }
            return outMs.ToArray();
        }

        public static byte[] DecodePredictor(byte[] data, PdfDictionary parms)
        {
            if (parms == null) return data;
            PdfNumber p = parms.GetAsNumber(PdfName.PREDICTOR);
            int predictor = p == null ? 1 : p.IntValue;
            if (predictor < 2) return data;
            int colors = Num(parms, PdfName.COLORS, 1), bpc = Num(parms, PdfName.BITSPERCOMPONENT, 8), columns = Num(parms, PdfName.COLUMNS, 1);
            int bpp = Math.Max(1, colors * bpc / 8);
            int rowLen = (colors * bpc * columns + 7) / 8;
            if (predictor == 2)
            {
                if (bpc != 8) return data;
                byte[] r = (byte[])data.Clone();
                for (int row = 0; row + rowLen <= r.Length; row += rowLen)
                    for (int i = bpp; i < rowLen; i++) r[row + i] = (byte)(r[row + i] + r[row + i - bpp]);
                return r;
            }
            MemoryStream ms = new MemoryStream();
            byte[] prior = new byte[rowLen];
            byte[] cur = new byte[rowLen];
            int pos = 0;
            while (pos < data.Length)
            {
                int filter = data[pos++];
                int len = Math.Min(rowLen, data.Length - pos);
                Array.Clear(cur, 0, rowLen);
                Array.Copy(data, pos, cur, 0, len);
                pos += len;
                for (int i = 0; i < rowLen; i++)
                {
                    int left = i >= bpp ? cur[i - bpp] : 0, up = prior[i], upLeft = i >= bpp ? prior[i - bpp] : 0;
                    switch (filter)
                    {
                        case 1: cur[i] = (byte)(cur[i] + left); break;
                        case 2: cur[i] = (byte)(cur[i] + up); break;
                        case 3: cur[i] = (byte)(cur[i] + (left + up) / 2); break;
                        case 4:
                            int pa = Math.Abs(up - upLeft), pb = Math.Abs(left - upLeft), pc = Math.Abs(left + up - 2 * upLeft);
                            cur[i] = (byte)(cur[i] + ((pa <= pb && pa <= pc) ? left : (pb <= pc ? up : upLeft)));
                            break;
                    }
                }
                ms.Write(cur, 0, len);
                byte[] t = prior; prior = cur; cur = t;
            }
            return ms.ToArray();
        }

        private static int Num(PdfDictionary d, PdfName k, int def)
        {
            PdfNumber n = d.GetAsNumber(k);
            return n == null ? def : n.IntValue;
        }

        public static byte[] ASCIIHexDecode(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            int hi = -1;
            foreach (byte b in data)
            {
                if (b == '>') break;
                int v = HexValue(b);
                if (v < 0) continue;
                if (hi < 0) hi = v; else { ms.WriteByte((byte)(hi * 16 + v)); hi = -1; }
            }
            if (hi >= 0) ms.WriteByte((byte)(hi * 16));
            return ms.ToArray();
        }

        public static int HexValue(int b)
        {
            if (b >= '0' && b <= '9') return b - '0';
            if (b >= 'a' && b <= 'f') return b - 'a' + 10;
            if (b >= 'A' && b <= 'F') return b - 'A' + 10;
            return -1;
        }

        public static byte[] ASCII85Decode(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            long acc = 0;
            int count = 0;
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                if (b == '~') break;
                if (b <= 32) continue;
                if (b == 'z' && count == 0) { ms.Write(new byte[4], 0, 4); continue; }
                acc = acc * 85 + (b - 33);
                if (++count == 5)
                {
                    ms.WriteByte((byte)(acc >> 24)); ms.WriteByte((byte)(acc >> 16)); ms.WriteByte((byte)(acc >> 8)); ms.WriteByte((byte)acc);
                    acc = 0; count = 0;
                }
            }
            if (count > 1)
            {
                for (int i = count; i < 5; i++) acc = acc * 85 + 84;
                for (int i = 0; i < count - 1; i++) ms.WriteByte((byte)(acc >> (24 - 8 * i)));
            }
            return ms.ToArray();
        }

        public static byte[] LZWDecode(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            byte[][] table = new byte[4096][];
            int tableSize = 258, codeLen = 9, bitBuf = 0, bitCount = 0;
            byte[] prev = null;
            for (int i = 0; i < 256; i++) table[i] = new byte[] { (byte)i };
            foreach (byte b in data)
            {
                bitBuf = (bitBuf << 8) | b;
                bitCount += 8;
                while (bitCount >= codeLen)
                {
                    int code = (bitBuf >> (bitCount - codeLen)) & ((1 << codeLen) - 1);
                    bitCount -= codeLen;
                    if (code == 256) { tableSize = 258; codeLen = 9; prev = null; continue; }
                    if (code == 257) return ms.ToArray();
                    byte[] entry;
                    if (code < tableSize && table[code] != null) entry = table[code];
                    else if (prev != null) { entry = new byte[prev.Length + 1]; Array.Copy(prev, entry, prev.Length); entry[prev.Length] = prev[0]; }
                    else return ms.ToArray();
                    ms.Write(entry, 0, entry.Length);
                    if (prev != null && tableSize < 4096)
                    {
                        byte[] n = new byte[prev.Length + 1];
                        Array.Copy(prev, n, prev.Length);
                        n[prev.Length] = entry[0];
                        table[tableSize++] = n;
                        if (tableSize == 511) codeLen = 10; else if (tableSize == 1023) codeLen = 11; else if (tableSize == 2047) codeLen = 12;
                    }
                    prev = entry;
                }
            }
            return ms.ToArray();
        }

        /// <summary>Applies the stream's filters in order; image filters (DCT, JPX, CCITT, JBIG2) are left for the picture readers.</summary>
        public static byte[] Decode(byte[] data, PdfDictionary dic)
        {
            PdfObject f = dic.GetDirectObject(PdfName.FILTER);
            if (f == null) return data;
            PdfArray filters = f as PdfArray ?? new PdfArray(f);
            PdfObject dp = dic.GetDirectObject(PdfName.DECODEPARMS) ?? dic.GetDirectObject(PdfName.DECODEPARMS_);
            for (int i = 0; i < filters.Size; i++)
            {
                PdfName name = filters.GetAsName(i);
                PdfDictionary parms = dp is PdfArray ? ((PdfArray)dp).GetAsDict(i) : dp as PdfDictionary;
                string n = name == null ? "" : name.Value;
                // Any filter other than these four (and Crypt) ends the loop, and the bytes come
                // back decoded only up to that filter. iTextSharp also decodes RunLengthDecode and
                // CCITTFaxDecode, and it throws on a filter it does not support.
                if (n == "FlateDecode" || n == "Fl") data = DecodePredictor(FlateDecode(data), parms);
                else if (n == "LZWDecode" || n == "LZW") data = DecodePredictor(LZWDecode(data), parms);
                else if (n == "ASCIIHexDecode" || n == "AHx") data = ASCIIHexDecode(data);
                else if (n == "ASCII85Decode" || n == "A85") data = ASCII85Decode(data);
                else if (n == "Crypt") continue;
                else break;
            }
            return data;
        }
    }
}
