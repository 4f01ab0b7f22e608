/*
 * Stand-in for iTextSharp 5 (not the real library): content being written for a page or a form
 * XObject, with the resources it names; templates (form XObjects) and imported pages.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace iTextSharp.text.pdf
{
    public partial class PdfContentByte
    {
        protected StringBuilder content = new StringBuilder();
        protected PdfWriter writer;
        protected PdfDictionary resources = new PdfDictionary();
        private readonly Dictionary<PdfIndirectReference, PdfName> xobjectNames = new Dictionary<PdfIndirectReference, PdfName>();
        private int nameCount;

        /// <summary>Resources the content is drawn with besides its own (a stamped page's); new names avoid theirs.</summary>
        internal PdfDictionary OuterResources;

        public PdfContentByte(PdfWriter writer) { this.writer = writer; }

        public PdfWriter PdfWriter { get { return writer; } }
        /// <summary>The resources the content names (/XObject, /ExtGState).</summary>
        public PdfDictionary Resources { get { return resources; } }
        public bool IsEmpty() { return content.Length == 0; }
        public override string ToString() { return content.ToString(); }

        internal void Reset()
        {
            content.Length = 0;
            resources = new PdfDictionary();
            xobjectNames.Clear();
        }

        /// <summary>Adds text to the content as it is.</summary>
        public void SetLiteral(string s) { content.Append(s); }

        private static string F(float f) { return PdfNumber.Format(f); }

        /// <summary>The resource name of an object in a category (/XObject, /ExtGState), given once per object.</summary>
        public PdfName AddResource(PdfName category, PdfIndirectReference r, string prefix)
        {
            PdfName name;
            if (xobjectNames.TryGetValue(r, out name)) return name;
            PdfDictionary dic = resources.GetAsDict(category);
            if (dic == null) resources.Put(category, dic = new PdfDictionary());
            PdfDictionary outer = OuterResources == null ? null : OuterResources.GetAsDict(category);
            do name = new PdfName(prefix + (++nameCount)); while (dic.Contains(name) || (outer != null && outer.Contains(name)));
            dic.Put(name, r);
            xobjectNames[r] = name;
            return name;
        }

        public void SaveState() { content.Append("q\n"); }
        public void RestoreState() { content.Append("Q\n"); }

        public void ConcatCTM(float a, float b, float c, float d, float e, float f)
        {
            content.Append(F(a)).Append(' ').Append(F(b)).Append(' ').Append(F(c)).Append(' ').Append(F(d)).Append(' ')
                .Append(F(e)).Append(' ').Append(F(f)).Append(" cm\n");
        }

        /// <summary>Sets a graphics state (for instance a blend mode) for what follows.</summary>
        public void SetGState(PdfGState gstate)
        {
            PdfName name = AddResource(PdfName.EXTGSTATE, writer.AddToBody(gstate), "GS");
            content.Append(name).Append(" gs\n");
        }

        /// <summary>Draws a form XObject with the matrix given.</summary>
        public void AddTemplate(PdfTemplate template, float a, float b, float c, float d, float e, float f)
        {
            PdfName name = AddResource(PdfName.XOBJECT, template.GetReference(), "Xf");
            SaveState();
            ConcatCTM(a, b, c, d, e, f);
            content.Append(name).Append(" Do\n");
            RestoreState();
        }

        /// <summary>Draws a picture at its absolute position, scaled and turned as the picture says.</summary>
        public void AddImage(Image image)
        {
            float[] m = image.GetMatrix();
            PdfName name = AddResource(PdfName.XOBJECT, image.GetXObject(writer), "Img");
            SaveState();
            ConcatCTM(m[0], m[1], m[2], m[3], m[4], m[5]);
            content.Append(name).Append(" Do\n");
            RestoreState();
        }
    }

    /// <summary>A form XObject: content with its own bounding box and resources.</summary>
    public partial class PdfTemplate : PdfContentByte
    {
        protected Rectangle bBox;
        protected PdfIndirectReference thisReference;

        public PdfTemplate(PdfWriter writer, float width, float height) : base(writer) { bBox = new Rectangle(width, height); }
        protected PdfTemplate(PdfWriter writer) : base(writer) { }

        public float Width { get { return bBox.Width; } }
        public float Height { get { return bBox.Height; } }
        public Rectangle BoundingBox { get { return bBox; } set { bBox = value; } }

        /// <summary>The reference the form XObject is (or will be) written at.</summary>
        public PdfIndirectReference GetReference()
        {
            if (thisReference == null)
            {
                thisReference = writer.PdfIndirectReference;
                writer.AddToBody(GetFormXObject(), thisReference);
            }
            return thisReference;
        }

        /// <summary>Forgets the written form, so that the next GetReference writes the current content anew.</summary>
        public void ResetReference() { thisReference = null; }

        public virtual PdfStream GetFormXObject()
        {
            PdfStream s = new PdfStream(Encoding.GetEncoding(28591).GetBytes(content.ToString()));
            s.FlateCompress();
            s.Put(PdfName.TYPE, PdfName.XOBJECT);
            s.Put(PdfName.SUBTYPE, PdfName.FORM);
            s.Put(PdfName.BBOX, new PdfArray(new float[] { bBox.Left, bBox.Bottom, bBox.Right, bBox.Top }));
            s.Put(PdfName.RESOURCES, resources);
            return s;
        }
    }

    /// <summary>A page of another document as a form XObject: its content, with its resources copied.</summary>
    public partial class PdfImportedPage : PdfTemplate
    {
        private readonly PdfReader reader;
        private readonly int pageNumber;

        internal PdfImportedPage(PdfWriter writer, PdfReader reader, int pageNumber) : base(writer)
        {
            this.reader = reader;
            this.pageNumber = pageNumber;
            bBox = reader.GetPageSize(pageNumber);
        }

        public override PdfStream GetFormXObject()
        {
            PdfDictionary page = reader.GetPageN(pageNumber);
            PdfStream s = new PdfStream(reader.GetPageContent(pageNumber) ?? new byte[0]);
            s.FlateCompress();
            s.Put(PdfName.TYPE, PdfName.XOBJECT);
            s.Put(PdfName.SUBTYPE, PdfName.FORM);
            s.Put(PdfName.BBOX, new PdfArray(new float[] { bBox.Left, bBox.Bottom, bBox.Right, bBox.Top }));
            PdfObject res = page.Get(PdfName.RESOURCES);
            s.Put(PdfName.RESOURCES, res == null ? new PdfDictionary() : writer.CopyObject(res));
            return s;
        }
    }
}
