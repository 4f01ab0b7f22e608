/*
 * Stand-in for iTextSharp 5 (not the real library): drawing the looks of fields and annotations
 * into the page content.
 */
using System;
using System.Text;

namespace iTextSharp.text.pdf
{
    public partial class PdfStamper
    {
        /// <summary>Draws the normal appearances of the widgets (formFlattening) and of other annotations
        /// (annotationFlattening; FreeText only with freeTextFlattening) as form XObjects over the page's content,
        /// then removes those annotations, and the form when its fields were flattened.</summary>
        private void FlattenAnnotations()
        {
            for (int p = 1; p <= reader.NumberOfPages; p++)
            {
                PdfDictionary page = reader.GetPageN(p);
                PdfArray annots = page.GetAsArray(PdfName.ANNOTS);
                if (annots == null) continue;
                PdfArray kept = new PdfArray();
                StringBuilder draw = new StringBuilder();
                PdfDictionary xobjects = null;
                for (int i = 0; i < annots.Size; i++)
                {
                    PdfDictionary annot = annots.GetAsDict(i);
                    PdfName subtype = annot == null ? null : annot.GetAsName(PdfName.SUBTYPE);
                    PdfStream ap = Appearance(annot);
                    bool widget = PdfName.WIDGET.Equals(subtype);
                    bool flatten = widget ? formFlattening : ap != null && (PdfName.FREETEXT.Equals(subtype) ? freeTextFlattening : annotationFlattening);
                    if (!flatten)
                    {
                        kept.Add(annots.GetPdfObject(i));
                        continue;
                    }
                    PdfNumber flags = annot.GetAsNumber(PdfName.F);
                    PdfArray rect = annot.GetAsArray(PdfName.RECT);
                    // An annotation that is flagged hidden or no-view, or that has no appearance
                    // or no four-number /Rect, is dropped from the page without being drawn. This
                    // stub never checks the Print flag, unlike iTextSharp, which draws a flattened
                    // field only when Print is set and Hidden is not.
                    if (ap == null || rect == null || rect.Size < 4 || (flags != null && (flags.IntValue & 34) != 0)) continue;   // hidden or no view
                    if (xobjects == null)
                    {
                        PdfDictionary res = GetPageResources(p);
                        xobjects = new PdfDictionary();
                        PdfDictionary old = res.GetAsDict(PdfName.XOBJECT);
                        if (old != null) xobjects.PutAll(old);
                        res.Put(PdfName.XOBJECT, xobjects);
                    }
                    PdfName name;
                    for (int n = xobjects.Size; xobjects.Contains(name = new PdfName("Fl" + n)); n++) { }
                    ap.Put(PdfName.TYPE, PdfName.XOBJECT);
                    ap.Put(PdfName.SUBTYPE, PdfName.FORM);
                    MarkUsed(ap);
                    xobjects.Put(name, (PdfObject)ap.IndRef ?? writer.AddToBody(ap));
                    draw.Append("q ").Append(FitMatrix(ap, rect.AsFloats())).Append(" cm ").Append(name).Append(" Do Q\n");
                }
                if (kept.Size == annots.Size) continue;
                if (kept.Size > 0) page.Put(PdfName.ANNOTS, kept);
                else page.Remove(PdfName.ANNOTS);
                MarkUsed(page);
                if (draw.Length == 0) continue;
                // the old content is closed in q/Q so that its graphics state does not reach the appearances
                PdfArray contents = new PdfArray();
                contents.Add(writer.AddToBody(ContentStream("q\n")));
                PdfObject oldContents = page.Get(PdfName.CONTENTS);
                PdfArray oldArray = PdfReader.GetPdfObject(oldContents) as PdfArray;
                if (oldArray != null) foreach (PdfObject o in oldArray) contents.Add(o);
                else if (oldContents != null) contents.Add(oldContents);
                contents.Add(writer.AddToBody(ContentStream("Q\n" + draw)));
                page.Put(PdfName.CONTENTS, contents);
            }
            if (formFlattening && reader.Catalog.Contains(PdfName.ACROFORM))
            {
                reader.Catalog.Remove(PdfName.ACROFORM);
                MarkUsed(reader.Catalog);
            }
        }

        /// <summary>The normal appearance stream (/AP /N), chosen by /AS when it holds states.</summary>
        private static PdfStream Appearance(PdfDictionary annot)
        {
            PdfDictionary ap = annot == null ? null : annot.GetAsDict(PdfName.AP);
            PdfObject n = ap == null ? null : ap.GetDirectObject(PdfName.N);
            if (n is PdfStream) return (PdfStream)n;
            PdfName state = annot.GetAsName(PdfName.AS);
            return n is PdfDictionary && state != null ? ((PdfDictionary)n).GetAsStream(state) : null;
        }

        /// <summary>The matrix that puts the appearance's box (its /BBox through its /Matrix) onto the annotation's rectangle.</summary>
        private static string FitMatrix(PdfStream ap, float[] r)
        {
            PdfArray bboxArr = ap.GetAsArray(PdfName.BBOX), matrixArr = ap.GetAsArray(PdfName.MATRIX);
            float[] b = bboxArr != null && bboxArr.Size >= 4 ? bboxArr.AsFloats() : new float[] { 0, 0, 1, 1 };
            float[] m = matrixArr != null && matrixArr.Size >= 6 ? matrixArr.AsFloats() : new float[] { 1, 0, 0, 1, 0, 0 };
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (float x in new[] { b[0], b[2] })
            {
                foreach (float y in new[] { b[1], b[3] })
                {
                    double tx = m[0] * x + m[2] * y + m[4], ty = m[1] * x + m[3] * y + m[5];
                    minX = Math.Min(minX, tx); maxX = Math.Max(maxX, tx);
                    minY = Math.Min(minY, ty); maxY = Math.Max(maxY, ty);
                }
            }
            double left = Math.Min(r[0], r[2]), bottom = Math.Min(r[1], r[3]);
            double sx = maxX - minX > 0 ? Math.Abs(r[2] - r[0]) / (maxX - minX) : 1;
            double sy = maxY - minY > 0 ? Math.Abs(r[3] - r[1]) / (maxY - minY) : 1;
            return PdfNumber.Format(sx) + " 0 0 " + PdfNumber.Format(sy) + " " + PdfNumber.Format(left - minX * sx) + " " + PdfNumber.Format(bottom - minY * sy);
        }
    }
}
