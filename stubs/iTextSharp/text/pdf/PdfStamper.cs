/*
 * Stand-in for iTextSharp 5 (not the real library): changes an existing PDF. The changed document
 * is written whole (every object of the reader under its own number), or, for signing, appended
 * to the original bytes as an incremental update holding only the objects that changed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace iTextSharp.text.pdf
{
    public partial class PdfStamper
    {
        protected readonly PdfReader reader;
        protected readonly StampWriter writer;
        protected readonly bool append;
        private readonly Dictionary<int, PdfContentByte> overContent = new Dictionary<int, PdfContentByte>();
        private readonly Dictionary<int, PdfContentByte> underContent = new Dictionary<int, PdfContentByte>();
        protected bool formFlattening, annotationFlattening, freeTextFlattening;
        private bool closed;

        public PdfStamper(PdfReader reader, Stream os) : this(reader, os, false) { }

        protected PdfStamper(PdfReader reader, Stream os, bool append)
        {
            this.reader = reader;
            this.append = append;
            writer = new StampWriter(os, reader, append);
        }

        public PdfReader Reader { get { return reader; } }
        public PdfWriter Writer { get { return writer; } }
        public bool FormFlattening { set { formFlattening = value; } }
        public bool AnnotationFlattening { set { annotationFlattening = value; } }
        public bool FreeTextFlattening { set { freeTextFlattening = value; } }

        /// <summary>Notes that an object of the reader changed, so that an incremental update writes it again.</summary>
        public void MarkUsed(PdfObject obj)
        {
            if (obj != null && obj.IndRef != null) writer.Changed.Add(obj.IndRef.Number);
        }

        /// <summary>Content drawn over the page's content.</summary>
        public PdfContentByte GetOverContent(int pageNum) { return PageContent(overContent, pageNum); }

        /// <summary>Content drawn under the page's content.</summary>
        public PdfContentByte GetUnderContent(int pageNum) { return PageContent(underContent, pageNum); }

        private PdfContentByte PageContent(Dictionary<int, PdfContentByte> map, int pageNum)
        {
            if (pageNum < 1 || pageNum > reader.NumberOfPages) return null;
            PdfContentByte cb;
            if (!map.TryGetValue(pageNum, out cb))
                map[pageNum] = cb = new PdfContentByte(writer) { OuterResources = reader.GetPageN(pageNum).GetAsDict(PdfName.RESOURCES) };
            return cb;
        }

        /// <summary>A page's own resources dictionary, made direct and its own, so that adding to it does not change other pages.</summary>
        public PdfDictionary GetPageResources(int pageNum)
        {
            PdfDictionary page = reader.GetPageN(pageNum);
            PdfDictionary res = new PdfDictionary();
            PdfDictionary old = page.GetAsDict(PdfName.RESOURCES);
            if (old != null) res.PutAll(old);
            page.Put(PdfName.RESOURCES, res);
            MarkUsed(page);
            return res;
        }

        /// <summary>Adds content streams before and after a page's content; names of the new resources are merged into its resources.</summary>
        public void AddPageContent(int pageNum, PdfContentByte under, PdfContentByte over)
        {
            PdfDictionary page = reader.GetPageN(pageNum);
            PdfDictionary res = GetPageResources(pageNum);
            PdfArray contents = new PdfArray();
            if (under != null && !under.IsEmpty()) contents.Add(writer.AddToBody(ContentStream("q\n" + under + "Q\n")));
            if (over != null && !over.IsEmpty()) contents.Add(writer.AddToBody(ContentStream("q\n")));
            PdfObject old = page.Get(PdfName.CONTENTS);
            PdfArray oldArray = PdfReader.GetPdfObject(old) as PdfArray;
            if (oldArray != null) foreach (PdfObject o in oldArray) contents.Add(o);
            else if (old != null) contents.Add(old);
            if (over != null && !over.IsEmpty()) contents.Add(writer.AddToBody(ContentStream("Q\n" + over)));
            page.Put(PdfName.CONTENTS, contents);
            foreach (PdfContentByte cb in new[] { under, over })
            {
                if (cb == null) continue;
                foreach (PdfName category in cb.Resources.Keys)
                {
                    PdfDictionary add = cb.Resources.GetAsDict(category);
                    PdfDictionary target = new PdfDictionary();
                    PdfDictionary existing = res.GetAsDict(category);
                    if (existing != null) target.PutAll(existing);
                    foreach (PdfName k in add.Keys) target.Put(k, add.Get(k));
                    res.Put(category, target);
                }
            }
        }

        private static PdfStream ContentStream(string text)
        {
            PdfStream s = new PdfStream(System.Text.Encoding.GetEncoding(28591).GetBytes(text));
            s.FlateCompress();
            return s;
        }

        /// <summary>Adds an annotation (or a form field with its widget) to a page, and a field to the /AcroForm.</summary>
        public void AddAnnotation(PdfAnnotation annot, int page)
        {
            PdfDictionary pageDic = reader.GetPageN(page);
            PdfIndirectReference annotRef = annot.IndirectReference ?? writer.PdfIndirectReference;
            annot.IndirectReference = annotRef;
            annot.Put(PdfName.P, reader.GetPageOrigRef(page));
            PdfObject annots = pageDic.Get(PdfName.ANNOTS);
            PdfArray arr = PdfReader.GetPdfObject(annots) as PdfArray;
            if (arr == null) pageDic.Put(PdfName.ANNOTS, arr = new PdfArray());
            arr.Add(annotRef);
            MarkUsed(pageDic);
            MarkUsed(arr);
            if (annot is PdfFormField)
            {
                PdfDictionary acro = GetAcroForm();
                PdfArray fields = acro.GetAsArray(PdfName.FIELDS);
                if (fields == null) acro.Put(PdfName.FIELDS, fields = new PdfArray());
                fields.Add(annotRef);
                MarkUsed(fields);
                if (PdfName.SIG.Equals(annot.GetAsName(PdfName.FT))) acro.Put(PdfName.SIGFLAGS, new PdfNumber(3));
            }
            writer.AddAnnotationObject(annot, annotRef);
        }

        /// <summary>The catalog's /AcroForm, made when there is none; marked as changed.</summary>
        public PdfDictionary GetAcroForm()
        {
            PdfDictionary catalog = reader.Catalog;
            PdfDictionary acro = catalog.GetAsDict(PdfName.ACROFORM);
            if (acro == null)
            {
                acro = new PdfDictionary();
                acro.Put(PdfName.FIELDS, new PdfArray());
                catalog.Put(PdfName.ACROFORM, acro);
            }
            MarkUsed(catalog);
            MarkUsed(acro);
            return acro;
        }

        /// <summary>Applies the page contents and writes the document.</summary>
        protected void ApplyChanges()
        {
            for (int p = 1; p <= reader.NumberOfPages; p++)
            {
                PdfContentByte under, over;
                underContent.TryGetValue(p, out under);
                overContent.TryGetValue(p, out over);
                if (under != null || over != null) AddPageContent(p, under, over);
            }
            if (formFlattening || annotationFlattening || freeTextFlattening) FlattenAnnotations();
            writer.WriteStamped(reader, append);
        }

        public virtual void Close()
        {
            if (closed) return;
            closed = true;
            ApplyChanges();
            writer.FlushAndClose();
        }
    }

    public partial class PdfGState : PdfDictionary
    {
        public static readonly PdfName BM_NORMAL = new PdfName("Normal"), BM_COMPATIBLE = new PdfName("Compatible"),
            BM_MULTIPLY = new PdfName("Multiply"), BM_SCREEN = new PdfName("Screen"), BM_OVERLAY = new PdfName("Overlay"),
            BM_DARKEN = new PdfName("Darken"), BM_LIGHTEN = new PdfName("Lighten"), BM_COLORDODGE = new PdfName("ColorDodge"),
            BM_COLORBURN = new PdfName("ColorBurn"), BM_HARDLIGHT = new PdfName("HardLight"), BM_SOFTLIGHT = new PdfName("SoftLight"),
            BM_DIFFERENCE = new PdfName("Difference"), BM_EXCLUSION = new PdfName("Exclusion");

        public PdfGState() : base(PdfName.EXTGSTATE) { }
        public PdfName BlendMode { set { Put(PdfName.BM, value); } }
    }

    /// <summary>The writer of a stamper: the reader's objects under their own numbers, then the new ones.</summary>
    public class StampWriter : PdfWriter
    {
        /// <summary>Numbers of reader objects that changed (written again by an incremental update).</summary>
        public readonly HashSet<int> Changed = new HashSet<int>();
        private readonly List<KeyValuePair<PdfObject, PdfIndirectReference>> pending = new List<KeyValuePair<PdfObject, PdfIndirectReference>>();

        public StampWriter(Stream os, PdfReader reader, bool append) : base(os, reader, append) { }

        /// <summary>Annotations are written with the document, after everything else was set on them.</summary>
        internal void AddAnnotationObject(PdfObject annot, PdfIndirectReference r)
        {
            pending.Add(new KeyValuePair<PdfObject, PdfIndirectReference>(annot, r));
        }

        /// <summary>Writes the reader's objects (all of them, or only the changed ones when appending) and the trailer.</summary>
        public void WriteStamped(PdfReader reader, bool append)
        {
            foreach (KeyValuePair<PdfObject, PdfIndirectReference> p in pending) AddToBody(p.Key, p.Value);
            pending.Clear();
            PdfObject enc = reader.Trailer.Get(PdfName.ENCRYPT);
            if (enc is PdfIndirectReference) encryptNumber = ((PdfIndirectReference)enc).Number;
            int oldEncrypt = -1;
            bool newKeys = crypto != null && crypto != reader.Decryption;
            if (newKeys)   // PdfEncryptor: a new /Encrypt replaces the reader's
            {
                oldEncrypt = encryptNumber;
                PdfIndirectReference er = PdfIndirectReference;
                encryptNumber = er.Number;
                AddToBody(crypto.GetEncryptionDictionary(), er);
                enc = er;
            }
            foreach (int num in reader.ObjectNumbers)
            {
                if ((append && !Changed.Contains(num)) || num == oldEncrypt) continue;
                PdfObject o = reader.GetPdfObject(num);
                if (o == null) continue;
                PdfName type = o is PdfDictionary ? ((PdfDictionary)o).GetAsName(PdfName.TYPE) : null;
                if (!append && (PdfName.XREF.Equals(type) || PdfName.OBJSTM.Equals(type))) continue;
                AddToBody(o, new PdfIndirectReference(num, o.IndRef == null ? 0 : o.IndRef.Generation));
            }
            FlushCopies();
            PdfDictionary trailer = new PdfDictionary();
            foreach (PdfName k in new[] { PdfName.ROOT, PdfName.INFO, PdfName.ID, PdfName.ENCRYPT })
                if (reader.Trailer.Get(k) != null) trailer.Put(k, reader.Trailer.Get(k));
            if (newKeys)
            {
                trailer.Put(PdfName.ENCRYPT, enc);
                trailer.Put(PdfName.ID, crypto.FileId);
            }
            WriteXrefAndTrailer(trailer, append ? reader.LastXref : -1);
        }
    }
}
