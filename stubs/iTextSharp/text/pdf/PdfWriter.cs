/*
 * Stand-in for iTextSharp 5 (not the real library): writes PDF files. One writer serves a new
 * Document (pages, imported pages, outlines), and a PdfStamper, which rewrites a read document
 * whole or appends an incremental update to it. Objects are numbered, written with ToPdf into an
 * in-memory body, and the cross reference table and trailer follow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace iTextSharp.text.pdf
{
    public partial class PdfWriter
    {
        protected Stream os;
        /// <summary>The file being made; in append mode it starts with the original file.</summary>
        protected internal MemoryStream body = new MemoryStream();
        protected readonly SortedDictionary<int, long> offsets = new SortedDictionary<int, long>();
        protected int nextNumber = 1;
        protected bool closed;
        /// <summary>The encryption of the output, and the number of the /Encrypt dictionary (written in clear).</summary>
        protected internal PdfEncryption crypto;
        protected internal int encryptNumber = -1;
        private readonly Dictionary<PdfReader, Dictionary<int, PdfIndirectReference>> imported = new Dictionary<PdfReader, Dictionary<int, PdfIndirectReference>>();
        private readonly Dictionary<PdfReader, Queue<int>> toCopy = new Dictionary<PdfReader, Queue<int>>();

        // document mode
        private Document document;
        private readonly List<PdfIndirectReference> pageRefs = new List<PdfIndirectReference>();
        private readonly PdfIndirectReference pagesRef;
        private PdfContentByte directContent;
        private Rectangle cropBox;
        private Rectangle currentCropBox;
        private IList<Dictionary<string, object>> outlines;

        protected PdfWriter(Stream os)
        {
            this.os = os;
            WriteHeader();
            pagesRef = PdfIndirectReference;
        }

        /// <summary>For a stamper: numbering goes on after the reader's objects.</summary>
        protected PdfWriter(Stream os, PdfReader reader, bool append)
        {
            this.os = os;
            nextNumber = reader.XrefSize;
            crypto = reader.Decryption;
            if (append) body.Write(reader.SourceBytes, 0, reader.SourceBytes.Length);
            else WriteHeader();
        }

        private void WriteHeader()
        {
            // The header declares PDF 1.5, while iTextSharp's writer declares 1.4 by default.
            PdfObject.WriteAscii(body, "%PDF-1.5\n");
            body.Write(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' }, 0, 6);
        }

        public static PdfWriter GetInstance(Document document, Stream os)
        {
            PdfWriter writer = new PdfWriter(os);
            writer.document = document;
            document.AddWriter(writer);
            return writer;
        }

        /// <summary>A new reference, for an object written later.</summary>
        public PdfIndirectReference PdfIndirectReference { get { return new PdfIndirectReference(nextNumber++, 0); } }

        public PdfIndirectReference AddToBody(PdfObject obj)
        {
            PdfIndirectReference r = PdfIndirectReference;
            AddToBody(obj, r);
            return r;
        }

        /// <summary>Writes "n g obj ... endobj" now.</summary>
        public virtual void AddToBody(PdfObject obj, PdfIndirectReference r)
        {
            offsets[r.Number] = body.Position;
            PdfObject.WriteAscii(body, r.Number + " " + r.Generation + " obj\n");
            PdfOutput output = crypto == null || r.Number == encryptNumber || !crypto.Encrypts(obj) ? null
                : new PdfOutput { Crypto = crypto, Number = r.Number, Generation = r.Generation };
            obj.ToPdf(output, body);
            PdfObject.WriteAscii(body, "\nendobj\n");
        }

        // ---------------------------------------------------------------- copying from readers

        /// <summary>A reference in this writer for an object of a reader; the object is copied when the writer flushes its copies.</summary>
        public PdfIndirectReference GetImportedReference(PdfReader reader, int number)
        {
            Dictionary<int, PdfIndirectReference> map;
            if (!imported.TryGetValue(reader, out map))
            {
                imported[reader] = map = new Dictionary<int, PdfIndirectReference>();
                toCopy[reader] = new Queue<int>();
            }
            PdfIndirectReference r;
            if (!map.TryGetValue(number, out r))
            {
                map[number] = r = PdfIndirectReference;
                toCopy[reader].Enqueue(number);
            }
            return r;
        }

        /// <summary>A copy of a reader's object whose references point to copies in this writer.</summary>
        public PdfObject CopyObject(PdfObject obj)
        {
            PRIndirectReference pr = obj as PRIndirectReference;
            if (pr != null) return GetImportedReference(pr.Reader, pr.Number);
            PdfArray arr = obj as PdfArray;
            if (arr != null)
            {
                PdfArray c = new PdfArray();
                foreach (PdfObject o in arr) c.Add(CopyObject(o));
                return c;
            }
            PdfDictionary dic = obj as PdfDictionary;
            if (dic != null)
            {
                PdfDictionary c = dic is PRStream ? (PdfDictionary)new PdfStream(((PRStream)dic).GetRawBytes()) : new PdfDictionary();
                foreach (PdfName k in dic.Keys)
                {
                    if (PdfName.PARENT.Equals(k) && PdfName.PAGE.Equals(dic.GetAsName(PdfName.TYPE))) continue;
                    c.Put(k, CopyObject(dic.Get(k)));
                }
                return c;
            }
            return obj;
        }

        /// <summary>Writes the copies of reader objects that are referenced so far (and what they reference).</summary>
        protected void FlushCopies()
        {
            foreach (PdfReader reader in new List<PdfReader>(toCopy.Keys))
            {
                Queue<int> q = toCopy[reader];
                while (q.Count > 0)
                {
                    int num = q.Dequeue();
                    PdfObject o = reader.GetPdfObject(num);
                    AddToBody(o == null ? (PdfObject)PdfNull.PDFNULL : CopyObject(o), imported[reader][num]);
                }
            }
        }

        // ---------------------------------------------------------------- document mode

        public PdfContentByte DirectContent
        {
            get
            {
                if (directContent == null) directContent = new PdfContentByte(this);
                return directContent;
            }
        }

        /// <summary>The crop box of the pages started from now on; null for none.</summary>
        public Rectangle CropBoxSize { set { cropBox = value; } }

        public IList<Dictionary<string, object>> Outlines { set { outlines = value; } }

        /// <summary>The page's content and resources as a form XObject, drawn with AddTemplate.</summary>
        public PdfImportedPage GetImportedPage(PdfReader reader, int pageNumber)
        {
            return new PdfImportedPage(this, reader, pageNumber);
        }

        internal void StartPage()
        {
            currentCropBox = cropBox;
            DirectContent.Reset();
        }

        /// <summary>Writes the current page: the page size's rotation becomes /Rotate, and the content, made in the
        /// rotated space, is turned back into the page's own space.</summary>
        internal void EndPage(Rectangle pageSize)
        {
            int rotation = pageSize.Rotation;
            Rectangle media = pageSize;
            for (int r = rotation; r > 0 && r < 360; r += 90) media = media.Rotate();
            float w = media.Width, h = media.Height;
            string prefix = "";
            string l = PdfNumber.Format(media.Left), b = PdfNumber.Format(media.Bottom);
            string wl = PdfNumber.Format(w + media.Left), hb = PdfNumber.Format(h + media.Bottom);
            if (rotation == 90) prefix = "0 1 -1 0 " + wl + " " + b + " cm\n";
            else if (rotation == 180) prefix = "-1 0 0 -1 " + wl + " " + hb + " cm\n";
            else if (rotation == 270) prefix = "0 -1 1 0 " + l + " " + hb + " cm\n";
            PdfContentByte cb = DirectContent;
            PdfStream content = new PdfStream(System.Text.Encoding.GetEncoding(28591).GetBytes(prefix + cb.ToString()));
            content.FlateCompress();
            PdfDictionary page = new PdfDictionary(PdfName.PAGE);
            page.Put(PdfName.PARENT, pagesRef);
            page.Put(PdfName.MEDIABOX, new PdfArray(new float[] { media.Left, media.Bottom, media.Right, media.Top }));
            if (currentCropBox != null)
                page.Put(PdfName.CROPBOX, new PdfArray(new float[] { currentCropBox.Left, currentCropBox.Bottom, currentCropBox.Right, currentCropBox.Top }));
            if (rotation != 0) page.Put(PdfName.ROTATE, new PdfNumber(rotation));
            page.Put(PdfName.RESOURCES, cb.Resources);
            page.Put(PdfName.CONTENTS, AddToBody(content));
            pageRefs.Add(AddToBody(page));
            FlushCopies();
            cb.Reset();
        }

        private void WriteOutlines(PdfDictionary catalog)
        {
            if (outlines == null || outlines.Count == 0) return;
            PdfIndirectReference root = PdfIndirectReference;
            PdfDictionary top = new PdfDictionary(PdfName.OUTLINES);
            int count = WriteOutlineLevel(outlines, root, top);
            top.Put(PdfName.COUNT, new PdfNumber(count));
            AddToBody(top, root);
            catalog.Put(PdfName.OUTLINES, root);
            catalog.Put(new PdfName("PageMode"), new PdfName("UseOutlines"));
        }

        /// <summary>Writes one level of bookmarks under parent; returns the number of visible items.</summary>
        private int WriteOutlineLevel(IList<Dictionary<string, object>> items, PdfIndirectReference parentRef, PdfDictionary parent)
        {
            PdfIndirectReference[] refs = new PdfIndirectReference[items.Count];
            for (int i = 0; i < refs.Length; i++) refs[i] = PdfIndirectReference;
            int visible = 0;
            for (int i = 0; i < refs.Length; i++)
            {
                Dictionary<string, object> map = items[i];
                PdfDictionary item = new PdfDictionary();
                item.Put(PdfName.TITLE, new PdfString(Convert.ToString(Value(map, "Title"))));
                item.Put(PdfName.PARENT, parentRef);
                if (i > 0) item.Put(PdfName.PREV, refs[i - 1]);
                if (i + 1 < refs.Length) item.Put(PdfName.NEXT, refs[i + 1]);
                PdfArray dest = Destination(Convert.ToString(Value(map, "Page")));
                string action = Convert.ToString(Value(map, "Action"));
                // Only a page destination becomes a target here, so a URI, Named or other action
                // given in the map is written without one. iTextSharp's writer also writes those
                // actions.
                if (dest != null && (string.IsNullOrEmpty(action) || action == "GoTo")) item.Put(PdfName.DEST, dest);
                IEnumerable kids = Value(map, "Kids") as IEnumerable;
                List<Dictionary<string, object>> kidList = new List<Dictionary<string, object>>();
                if (kids != null) foreach (object k in kids) if (k is Dictionary<string, object>) kidList.Add((Dictionary<string, object>)k);
                visible++;
                if (kidList.Count > 0)
                {
                    int n = WriteOutlineLevel(kidList, refs[i], item);
                    bool open = !"false".Equals(Convert.ToString(Value(map, "Open")), StringComparison.OrdinalIgnoreCase);
                    item.Put(PdfName.COUNT, new PdfNumber(open ? n : -n));
                    if (open) visible += n;
                }
                AddToBody(item, refs[i]);
            }
            if (refs.Length > 0)
            {
                parent.Put(PdfName.FIRST, refs[0]);
                parent.Put(PdfName.LAST, refs[refs.Length - 1]);
            }
            return visible;
        }

        private static object Value(Dictionary<string, object> map, string key)
        {
            object v;
            return map.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>"n XYZ left top zoom", "n Fit", ... into a destination array of this document's page n.</summary>
        private PdfArray Destination(string page)
        {
            if (string.IsNullOrEmpty(page)) return null;
            string[] parts = page.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int n;
            if (!int.TryParse(parts[0], out n) || n < 1 || n > pageRefs.Count) return null;
            PdfArray dest = new PdfArray(pageRefs[n - 1]);
            dest.Add(parts.Length > 1 ? new PdfName(parts[1]) : PdfName.FIT);
            for (int i = 2; i < parts.Length; i++)
            {
                double d;
                dest.Add(double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (PdfObject)new PdfNumber(d) : PdfNull.PDFNULL);
            }
            return dest;
        }

        // ---------------------------------------------------------------- closing

        /// <summary>Ends a document: the page tree, the catalog, the cross reference and the trailer.</summary>
        public virtual void Close()
        {
            if (closed) return;
            if (document != null && document.IsOpen()) document.Close();
            if (pageRefs.Count == 0) throw new IOException(iTextSharp.text.error_messages.MessageLocalization.GetComposedMessage("the.document.has.no.pages"));
            closed = true;
            PdfDictionary pages = new PdfDictionary(PdfName.PAGES);
            PdfArray kids = new PdfArray();
            foreach (PdfIndirectReference r in pageRefs) kids.Add(r);
            pages.Put(PdfName.KIDS, kids);
            pages.Put(PdfName.COUNT, new PdfNumber(pageRefs.Count));
            AddToBody(pages, pagesRef);
            PdfDictionary catalog = new PdfDictionary(PdfName.CATALOG);
            catalog.Put(PdfName.PAGES, pagesRef);
            WriteOutlines(catalog);
            PdfDictionary trailer = new PdfDictionary();
            trailer.Put(PdfName.ROOT, AddToBody(catalog));
            FlushCopies();
            WriteXrefAndTrailer(trailer, -1);
            FlushAndClose();
        }

        /// <summary>The cross reference of the objects written (one section), then the trailer; prev links an earlier section.</summary>
        protected internal void WriteXrefAndTrailer(PdfDictionary trailer, long prev)
        {
            long xref = body.Position;
            System.Text.StringBuilder sb = new System.Text.StringBuilder("xref\n");
            List<int> nums = new List<int>(offsets.Keys);
            if (prev < 0) nums.Insert(0, 0);
            for (int i = 0; i < nums.Count;)
            {
                int j = i;
                while (j + 1 < nums.Count && nums[j + 1] == nums[j] + 1) j++;
                sb.Append(nums[i]).Append(' ').Append(j - i + 1).Append('\n');
                for (int k = i; k <= j; k++)
                {
                    if (nums[k] == 0) sb.Append("0000000000 65535 f \n");
                    else sb.Append(offsets[nums[k]].ToString("D10")).Append(" 00000 n \n");
                }
                i = j + 1;
            }
            int size = Math.Max(nextNumber, nums.Count == 0 ? 1 : nums[nums.Count - 1] + 1);
            trailer.Put(PdfName.SIZE, new PdfNumber(size));
            if (prev >= 0) trailer.Put(PdfName.PREV, new PdfNumber(prev));
            sb.Append("trailer\n");
            PdfObject.WriteAscii(body, sb.ToString());
            trailer.ToPdf(null, body);
            PdfObject.WriteAscii(body, "\nstartxref\n" + xref + "\n%%EOF\n");
        }

        /// <summary>Writes the file made to the output stream and closes it.</summary>
        protected internal void FlushAndClose()
        {
            // The whole file is held in memory and reaches the output stream only here.
            // iTextSharp's writer instead sends each object to the stream as it is added.
            body.WriteTo(os);
            os.Flush();
            os.Close();
        }
    }
}
