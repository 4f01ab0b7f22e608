/*
 * Stand-in for iTextSharp 5 (not the real library): reads a PDF held in memory. Classic xref
 * tables and xref streams, object streams, incremental updates (/Prev), a rebuild of a broken
 * xref by scanning for objects, and the page tree with inherited attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace iTextSharp.text.pdf
{
    public partial class PdfReader : IDisposable
    {
        private struct XrefEntry
        {
            public int Type;      // 1: at an offset, 2: in an object stream
            public long Offset;   // offset, or the object stream's number
            public int Gen;       // generation, or the index in the object stream
        }

        private byte[] buf;
        private readonly Dictionary<int, XrefEntry> xref = new Dictionary<int, XrefEntry>();
        private readonly Dictionary<int, PdfObject> cache = new Dictionary<int, PdfObject>();
        private readonly Dictionary<int, Dictionary<int, int>> objStmOffsets = new Dictionary<int, Dictionary<int, int>>();
        private readonly HashSet<int> resolving = new HashSet<int>();
        private PdfDictionary trailer;
        private PdfDictionary catalog;
        private List<PdfDictionary> pages;
        private List<PRIndirectReference> pageRefs;
        private bool rebuilt;
        private long lastXref;
        private int maxObjNum;
        private PRAcroForm acroForm;
        private bool acroFormParsed;
        private AcroFields acroFields;
        protected byte[] password;

        public PdfReader(string filename) : this(filename, null) { }
        public PdfReader(string filename, byte[] ownerPassword) { password = ownerPassword; ReadPdf(ReadSource(filename)); }
        public PdfReader(byte[] pdfIn) : this(pdfIn, null) { }
        public PdfReader(byte[] pdfIn, byte[] ownerPassword) { password = ownerPassword; ReadPdf(pdfIn); }

        private static byte[] ReadSource(string filename)
        {
            if (filename.StartsWith("http://") || filename.StartsWith("https://"))
            {
                using (WebClient wc = new WebClient()) return wc.DownloadData(filename);
            }
            if (filename.StartsWith("file:/")) filename = new Uri(filename).LocalPath;
            return File.ReadAllBytes(filename);
        }

        /// <summary>The whole file as it was read.</summary>
        public byte[] SourceBytes { get { return buf; } }
        public int FileLength { get { return buf.Length; } }
        public long LastXref { get { return lastXref; } }
        public PdfDictionary Trailer { get { return trailer; } }
        public PdfDictionary Catalog { get { return catalog; } }
        public bool IsRebuilt() { return rebuilt; }
        /// <summary>One past the highest object number in use.</summary>
        public int XrefSize { get { return maxObjNum + 1; } }

        private void ReadPdf(byte[] data)
        {
            buf = data;
            int header = PdfParser.IndexOf(buf, "%PDF-", 0, Math.Min(buf.Length, 1024));
            if (header < 0) throw new InvalidPdfException("PDF header signature not found.");
            try
            {
                ReadXref();
                if (trailer.Contains(PdfName.ENCRYPT)) ReadDecryption();
                catalog = trailer.GetAsDict(PdfName.ROOT);
                if (catalog == null) throw new InvalidPdfException("The document has no catalog object.");
            }
            catch (BadPasswordException) { throw; }
            catch (Exception)
            {
                RebuildXref();
                if (trailer.Contains(PdfName.ENCRYPT)) ReadDecryption();
                catalog = trailer.GetAsDict(PdfName.ROOT);
                if (catalog == null) throw new InvalidPdfException("The document has no catalog object (meaning: it's an invalid PDF).");
            }
            ReadPages();
        }

        // ---------------------------------------------------------------- xref

        private void ReadXref()
        {
            int sx = PdfParser.LastIndexOf(buf, "startxref", buf.Length - 9);
            if (sx < 0) throw new InvalidPdfException("startxref not found.");
            PdfParser p = new PdfParser(buf, sx + 9, null);
            lastXref = long.Parse(p.ReadWord());
            HashSet<long> seen = new HashSet<long>();
            long offset = lastXref;
            while (offset > 0 && seen.Add(offset))
            {
                PdfDictionary t = ReadXrefSection((int)offset);
                if (trailer == null) trailer = t;
                PdfNumber stm = t.GetAsNumber(PdfName.XREFSTM);
                if (stm != null && seen.Add(stm.LongValue)) ReadXrefSection(stm.IntValue);
                PdfNumber prev = t.Get(PdfName.PREV) as PdfNumber;
                offset = prev == null ? 0 : prev.LongValue;
            }
        }

        private void AddEntry(int num, int type, long offset, int gen)
        {
            if (num > maxObjNum) maxObjNum = num;
            if (xref.ContainsKey(num)) return;   // the later revision, read first, wins
            xref[num] = new XrefEntry { Type = type, Offset = offset, Gen = gen };
        }

        private PdfDictionary ReadXrefSection(int offset)
        {
            PdfParser p = new PdfParser(buf, offset, this);
            int save = p.Pos;
            if (p.ReadWord() == "xref")
            {
                while (true)
                {
                    string w = p.ReadWord();
                    if (w == "trailer") break;
                    if (w == null) throw new InvalidPdfException("xref table without trailer");
                    int start = int.Parse(w), count = int.Parse(p.ReadWord());
                    for (int i = 0; i < count; i++)
                    {
                        long off = long.Parse(p.ReadWord());
                        int gen = int.Parse(p.ReadWord());
                        string kind = p.ReadWord();
                        if (kind == "n") { if (off > 0) AddEntry(start + i, 1, off, gen); }
                        else if (kind == "f") { if (!xref.ContainsKey(start + i)) xref[start + i] = new XrefEntry { Type = 0 }; }
                        else throw new InvalidPdfException("bad xref entry");
                    }
                }
                PdfDictionary t = p.ReadObject() as PdfDictionary;
                if (t == null) throw new InvalidPdfException("bad trailer");
                return t;
            }
            p.Pos = save;
            int num, gen2;
            PRStream xs = ReadIndirectAt(offset, out num, out gen2) as PRStream;
            if (xs == null || !PdfName.XREF.Equals(xs.GetAsName(PdfName.TYPE))) throw new InvalidPdfException("xref stream not found");
            byte[] data = PdfFilters.Decode(xs.GetRawBytes(), xs);
            float[] w3 = xs.GetAsArray(PdfName.W).AsFloats();
            PdfArray index = xs.GetAsArray(PdfName.INDEX) ?? new PdfArray(new int[] { 0, xs.GetAsNumber(PdfName.SIZE).IntValue });
            int pos = 0;
            for (int k = 0; k + 1 < index.Size; k += 2)
            {
                int start = index.GetAsNumber(k).IntValue, count = index.GetAsNumber(k + 1).IntValue;
                for (int i = 0; i < count && pos < data.Length; i++)
                {
                    long f1 = w3[0] == 0 ? 1 : Field(data, ref pos, (int)w3[0]);
                    long f2 = Field(data, ref pos, (int)w3[1]);
                    long f3 = Field(data, ref pos, (int)w3[2]);
                    if (f1 == 1) AddEntry(start + i, 1, f2, (int)f3);
                    else if (f1 == 2) AddEntry(start + i, 2, f2, (int)f3);
                    else if (!xref.ContainsKey(start + i)) xref[start + i] = new XrefEntry { Type = 0 };
                }
            }
            if (!xref.ContainsKey(num)) AddEntry(num, 1, offset, gen2);
            return xs;
        }

        private static long Field(byte[] data, ref int pos, int width)
        {
            long v = 0;
            for (int i = 0; i < width && pos < data.Length; i++) v = (v << 8) | data[pos++];
            return v;
        }

        /// <summary>Rebuilds the cross reference by scanning the file for "n g obj" and trailers.</summary>
        private void RebuildXref()
        {
            rebuilt = true;
            xref.Clear();
            cache.Clear();
            objStmOffsets.Clear();
            maxObjNum = 0;
            trailer = null;
            string text = Encoding.GetEncoding(28591).GetString(buf);
            Dictionary<int, XrefEntry> found = new Dictionary<int, XrefEntry>();
            foreach (Match m in Regex.Matches(text, @"(?<![0-9])(\d+)[ \t\r\n\f\0]+(\d+)[ \t\r\n\f\0]+obj\b"))
            {
                int num = int.Parse(m.Groups[1].Value);
                found[num] = new XrefEntry { Type = 1, Offset = m.Index, Gen = int.Parse(m.Groups[2].Value) };
                if (num > maxObjNum) maxObjNum = num;
            }
            foreach (KeyValuePair<int, XrefEntry> e in found) xref[e.Key] = e.Value;
            foreach (Match m in Regex.Matches(text, @"trailer[ \t\r\n\f\0]*<<"))
            {
                try
                {
                    PdfDictionary t = new PdfParser(buf, m.Index + 7, this).ReadObject() as PdfDictionary;
                    if (t != null && t.Get(PdfName.ROOT) != null) { if (trailer == null) trailer = new PdfDictionary(); trailer.PutAll(t); }
                }
                catch (Exception) { }
            }
            // objects kept in object streams, and a catalog or xref stream trailer when no trailer was found
            foreach (int num in new List<int>(found.Keys))
            {
                PdfDictionary d;
                try { d = GetPdfObject(num) as PdfDictionary; }
                catch (Exception) { continue; }
                if (d == null) continue;
                PdfName type = d.GetAsName(PdfName.TYPE);
                if (PdfName.OBJSTM.Equals(type) && d is PRStream)
                {
                    try
                    {
                        foreach (KeyValuePair<int, int> kv in ObjStmHeader(num, (PRStream)d))
                            if (!xref.ContainsKey(kv.Key)) AddEntry(kv.Key, 2, num, 0);
                    }
                    catch (Exception) { }
                }
                else if (PdfName.XREF.Equals(type) && d.Get(PdfName.ROOT) != null)
                {
                    if (trailer == null) trailer = new PdfDictionary();
                    if (trailer.Get(PdfName.ROOT) == null) trailer.PutAll(d);
                }
            }
            if (trailer == null || trailer.GetAsDict(PdfName.ROOT) == null)
            {
                foreach (int num in found.Keys)
                {
                    PdfDictionary d = null;
                    try { d = GetPdfObject(num) as PdfDictionary; } catch (Exception) { }
                    if (d != null && PdfName.CATALOG.Equals(d.GetAsName(PdfName.TYPE)))
                    {
                        trailer = trailer ?? new PdfDictionary();
                        trailer.Put(PdfName.ROOT, new PRIndirectReference(this, num, found[num].Gen));
                    }
                }
            }
            if (trailer == null) throw new InvalidPdfException("trailer not found.");
            trailer.Remove(PdfName.PREV);
            trailer.Remove(PdfName.XREFSTM);
        }

        // ---------------------------------------------------------------- objects

        /// <summary>Parses "n g obj ... endobj" at an offset; a stream's bytes are read later.</summary>
        private PdfObject ReadIndirectAt(int offset, out int num, out int gen)
        {
            PdfParser p = new PdfParser(buf, offset, this);
            string n = p.ReadWord(), g = p.ReadWord(), obj = p.ReadWord();
            if (n == null || g == null || obj != "obj" || !PdfParser.IsNumber(n) || !PdfParser.IsNumber(g))
                throw new InvalidPdfException("Invalid object at offset " + offset);
            num = int.Parse(n);
            gen = int.Parse(g);
            PdfObject o = p.ReadObject();
            if (o is PdfDictionary)
            {
                int save = p.Pos;
                if (p.ReadWord() == "stream")
                {
                    int pos = p.Pos;
                    if (pos < buf.Length && buf[pos] == '\r') pos++;
                    if (pos < buf.Length && buf[pos] == '\n') pos++;
                    PRStream s = new PRStream(this, pos) { ObjNum = num, ObjGen = gen };
                    s.PutAll((PdfDictionary)o);
                    return s;
                }
                p.Pos = save;
            }
            return o;
        }

        /// <summary>The stored bytes of a stream: /Length when it is right, else up to "endstream"; decrypted.</summary>
        internal byte[] ReadStreamBytes(PRStream s, long offset, int num, int gen)
        {
            int start = (int)offset;
            int length = -1;
            try
            {
                PdfNumber len = s.GetAsNumber(PdfName.LENGTH);
                if (len != null) length = len.IntValue;
            }
            catch (Exception) { }
            if (length < 0 || start + length > buf.Length || !EndsStream(start + length))
            {
                int e = PdfParser.IndexOf(buf, "endstream", start);
                if (e < 0) e = buf.Length;
                length = e - start;
                if (length > 0 && buf[start + length - 1] == '\n') length--;
                if (length > 0 && buf[start + length - 1] == '\r') length--;
            }
            byte[] data = new byte[length];
            Array.Copy(buf, start, data, 0, length);
            return DecryptStream(s, data, num, gen);
        }

        private bool EndsStream(int pos)
        {
            PdfParser p = new PdfParser(buf, pos, this);
            return p.ReadWord() == "endstream";
        }

        private Dictionary<int, int> ObjStmHeader(int stmNum, PRStream stm)
        {
            Dictionary<int, int> offs;
            if (objStmOffsets.TryGetValue(stmNum, out offs)) return offs;
            byte[] data = PdfFilters.Decode(stm.GetRawBytes(), stm);
            stm.DecodedCache = data;
            offs = new Dictionary<int, int>();
            int first = stm.GetAsNumber(PdfName.FIRST).IntValue, count = stm.GetAsNumber(PdfName.N).IntValue;
            PdfParser p = new PdfParser(data, 0, first, null);
            for (int i = 0; i < count; i++)
            {
                string n = p.ReadWord(), o = p.ReadWord();
                if (n == null || o == null) break;
                offs[int.Parse(n)] = first + int.Parse(o);
            }
            objStmOffsets[stmNum] = offs;
            return offs;
        }

        /// <summary>The object with this number, resolved; null when there is none.</summary>
        public PdfObject GetPdfObject(int idx)
        {
            PdfObject o;
            if (cache.TryGetValue(idx, out o)) return o;
            XrefEntry e;
            if (!xref.TryGetValue(idx, out e) || e.Type == 0) return null;
            if (!resolving.Add(idx)) return null;
            try
            {
                if (e.Type == 1)
                {
                    int num, gen;
                    try
                    {
                        o = ReadIndirectAt((int)e.Offset, out num, out gen);
                        if (num != idx) throw new InvalidPdfException("object number mismatch");
                    }
                    catch (Exception) when (!rebuilt)
                    {
                        RebuildXref();
                        return GetPdfObject(idx);
                    }
                    DecryptObject(o, num, gen);
                }
                else
                {
                    PRStream stm = GetPdfObject((int)e.Offset) as PRStream;
                    if (stm == null) return null;
                    int at;
                    if (!ObjStmHeader((int)e.Offset, stm).TryGetValue(idx, out at)) return null;
                    o = new PdfParser(stm.DecodedCache, at, this).ReadObject();
                }
                if (o is PdfNull) o = null;
                if (o != null) o.IndRef = new PRIndirectReference(this, idx, e.Type == 1 ? e.Gen : 0);
                cache[idx] = o;
                return o;
            }
            finally { resolving.Remove(idx); }
        }

        /// <summary>Resolves a reference (from any reader) to its object; other objects come back as they are.</summary>
        public static PdfObject GetPdfObject(PdfObject obj)
        {
            for (int i = 0; i < 32 && obj is PRIndirectReference; i++)
            {
                PRIndirectReference r = (PRIndirectReference)obj;
                obj = r.Reader.GetPdfObject(r.Number);
            }
            return obj is PdfIndirectReference ? null : obj;
        }

        /// <summary>
        /// The three GetPdfObjectRelease overloads only resolve the object in this stub. In
        /// iTextSharp, the overloads that take an object or a reader also release the object that
        /// was just read when the reader was opened for partial reading.
        /// </summary>
        public static PdfObject GetPdfObjectRelease(PdfObject obj) { return GetPdfObject(obj); }
        public static PdfObject GetPdfObjectRelease(int idx, PdfReader reader) { return reader.GetPdfObject(idx); }
        public PdfObject GetPdfObjectRelease(int idx) { return GetPdfObject(idx); }
        /// <summary>
        /// ReleaseLastXrefPartial does nothing in this stub. For a reader opened for partial
        /// reading, iTextSharp drops the cached copy of the object it read last, so the object is
        /// parsed again on the next request.
        /// </summary>
        public static void ReleaseLastXrefPartial(PdfObject obj) { }

        /// <summary>All object numbers that the cross reference holds.</summary>
        public IEnumerable<int> ObjectNumbers
        {
            get
            {
                List<int> l = new List<int>();
                foreach (KeyValuePair<int, XrefEntry> e in xref) if (e.Value.Type != 0) l.Add(e.Key);
                l.Sort();
                return l;
            }
        }

        /// <summary>A stream's decoded bytes.</summary>
        public static byte[] GetStreamBytes(PRStream stream)
        {
            return PdfFilters.Decode(stream.GetRawBytes(), stream);
        }

        public static byte[] GetStreamBytesRaw(PRStream stream) { return stream.GetRawBytes(); }

        // ---------------------------------------------------------------- pages

        private void ReadPages()
        {
            pages = new List<PdfDictionary>();
            pageRefs = new List<PRIndirectReference>();
            HashSet<PdfDictionary> seen = new HashSet<PdfDictionary>();
            PdfObject root = catalog.Get(PdfName.PAGES);
            WalkPages(root, new PdfDictionary(), seen, 0);
        }

        private static readonly PdfName[] Inherited = { PdfName.RESOURCES, PdfName.MEDIABOX, PdfName.CROPBOX, PdfName.ROTATE };

        private void WalkPages(PdfObject nodeRef, PdfDictionary inherited, HashSet<PdfDictionary> seen, int depth)
        {
            PdfDictionary node = GetPdfObject(nodeRef) as PdfDictionary;
            if (node == null || depth > 64 || !seen.Add(node)) return;
            PdfArray kids = node.GetAsArray(PdfName.KIDS);
            if (kids == null || PdfName.PAGE.Equals(node.GetAsName(PdfName.TYPE)))
            {
                foreach (PdfName k in Inherited)
                    if (node.Get(k) == null && inherited.Get(k) != null) node.Put(k, inherited.Get(k));
                pages.Add(node);
                pageRefs.Add(nodeRef as PRIndirectReference ?? node.IndRef);
                return;
            }
            PdfDictionary inh = new PdfDictionary();
            inh.PutAll(inherited);
            foreach (PdfName k in Inherited) if (node.Get(k) != null) inh.Put(k, node.Get(k));
            for (int i = 0; i < kids.Size; i++) WalkPages(kids.GetPdfObject(i), inh, seen, depth + 1);
        }

        public int NumberOfPages { get { return pages.Count; } }

        public PdfDictionary GetPageN(int pageNum) { return pageNum >= 1 && pageNum <= pages.Count ? pages[pageNum - 1] : null; }
        public PdfDictionary GetPageNRelease(int pageNum) { return GetPageN(pageNum); }
        public PRIndirectReference GetPageOrigRef(int pageNum) { return pageNum >= 1 && pageNum <= pages.Count ? pageRefs[pageNum - 1] : null; }

        /// <summary>The page number (1-based) of a page dictionary reference, or 0.</summary>
        public int GetPageNumber(PdfObject pageRef)
        {
            PdfObject d = GetPdfObject(pageRef);
            for (int i = 0; i < pages.Count; i++) if (ReferenceEquals(pages[i], d)) return i + 1;
            return 0;
        }

        private static Rectangle BoxOf(PdfArray a)
        {
            if (a == null || a.Size < 4) return null;
            float[] f = a.AsFloats();
            return new Rectangle(Math.Min(f[0], f[2]), Math.Min(f[1], f[3]), Math.Max(f[0], f[2]), Math.Max(f[1], f[3]));
        }

        public Rectangle GetPageSize(int index) { return GetPageSize(GetPageN(index)); }

        public Rectangle GetPageSize(PdfDictionary page)
        {
            return BoxOf(page.GetAsArray(PdfName.MEDIABOX)) ?? new Rectangle(612, 792);
        }

        public Rectangle GetCropBox(int index)
        {
            PdfDictionary page = GetPageN(index);
            return BoxOf(page.GetAsArray(PdfName.CROPBOX)) ?? GetPageSize(page);
        }

        public Rectangle GetBoxSize(int index, string boxName)
        {
            PdfDictionary page = GetPageN(index);
            if (boxName == "media") return GetPageSize(page);
            // Only "media" and "crop" are recognised in this stub; any other box name gives null.
            // iTextSharp also reads "trim", "art" and "bleed" from the page.
            if (boxName == "crop") return BoxOf(page.GetAsArray(PdfName.CROPBOX));
            return null;
        }

        public int GetPageRotation(int index) { return GetPageRotation(GetPageN(index)); }

        private static int GetPageRotation(PdfDictionary page)
        {
            PdfNumber r = page.GetAsNumber(PdfName.ROTATE);
            if (r == null) return 0;
            int n = r.IntValue % 360;
            if (n < 0) n += 360;
            // This stub rounds the rotation down to a multiple of 90, so /Rotate 100 gives 90 and
            // -100 gives 180 (from 260). iTextSharp only brings the value into 0 to 359 and keeps
            // 100 and 260 as they are.
            return n - n % 90;
        }

        /// <summary>The page size as it is shown: width and height swapped for 90 and 270, with the rotation set.</summary>
        public Rectangle GetPageSizeWithRotation(int index)
        {
            PdfDictionary page = GetPageN(index);
            Rectangle rect = GetPageSize(page);
            for (int r = GetPageRotation(page); r > 0; r -= 90) rect = rect.Rotate();
            return rect;
        }

        /// <summary>The page's content, its streams decoded and joined.</summary>
        public byte[] GetPageContent(int pageNum)
        {
            PdfDictionary page = GetPageN(pageNum);
            if (page == null) return null;
            return GetContentBytes(page.Get(PdfName.CONTENTS));
        }

        public static byte[] GetContentBytes(PdfObject contents)
        {
            MemoryStream ms = new MemoryStream();
            PdfObject c = GetPdfObject(contents);
            if (c is PRStream) { byte[] b = GetStreamBytes((PRStream)c); ms.Write(b, 0, b.Length); }
            else if (c is PdfArray)
            {
                foreach (PdfObject item in (PdfArray)c)
                {
                    PRStream s = GetPdfObject(item) as PRStream;
                    if (s == null) continue;
                    byte[] b = GetStreamBytes(s);
                    ms.Write(b, 0, b.Length);
                    ms.WriteByte((byte)'\n');
                }
            }
            else if (c is PdfStream) { byte[] b = ((PdfStream)c).GetRawBytes(); ms.Write(b, 0, b.Length); }
            return ms.ToArray();
        }

        // ---------------------------------------------------------------- forms

        public PRAcroForm AcroForm
        {
            get
            {
                if (!acroFormParsed)
                {
                    acroFormParsed = true;
                    PdfDictionary form = catalog.GetAsDict(PdfName.ACROFORM);
                    if (form != null)
                    {
                        acroForm = new PRAcroForm(this);
                        acroForm.ReadAcroForm(form);
                    }
                }
                return acroForm;
            }
        }

        public AcroFields AcroFields
        {
            get
            {
                if (acroFields == null) acroFields = new AcroFields(this);
                return acroFields;
            }
        }

        /// <summary>
        /// Close has an empty body in this stub, which holds the whole file in a byte array.
        /// iTextSharp's PdfReader closes the file source it reads from here, so its reader should
        /// not be read after Close.
        /// </summary>
        public void Close() { }
        public void Dispose() { Close(); }
    }

    public partial class PdfObject
    {
        /// <summary>The reference of an object read from a reader, when it was an indirect object.</summary>
        public PRIndirectReference IndRef;
    }

    public partial class PRStream
    {
        internal byte[] DecodedCache;
    }

    public class InvalidPdfException : IOException
    {
        public InvalidPdfException(string message) : base(message) { }
    }

    public class BadPasswordException : IOException
    {
        public BadPasswordException(string message) : base(message) { }
    }
}
