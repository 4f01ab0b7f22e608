/*
 * Stand-in for iTextSharp 5 (not the real library): walks a content stream (q/Q/cm, Do of image and
 * form XObjects) and tells a listener about the pictures it draws.
 */
using System;
using System.Collections.Generic;

namespace iTextSharp.text.pdf.parser
{
    public interface IRenderListener
    {
        void BeginTextBlock();
        void RenderText(TextRenderInfo renderInfo);
        void EndTextBlock();
        void RenderImage(ImageRenderInfo renderInfo);
    }

    public partial class ImageRenderInfo
    {
        private readonly PdfIndirectReference reference;
        private readonly PRStream stream;
        internal readonly float[] Ctm;

        internal ImageRenderInfo(float[] ctm, PdfIndirectReference reference, PRStream stream)
        {
            Ctm = ctm;
            this.reference = reference;
            this.stream = stream;
        }

        /// <summary>The image XObject, or null when its filters cannot be read.</summary>
        public PdfImageObject GetImage()
        {
            try { return new PdfImageObject(stream); }
            catch (NotSupportedException) { return null; }
        }

        public PdfIndirectReference GetRef() { return reference; }
    }

    public partial class PdfContentStreamProcessor
    {
        private static readonly PdfName XOBJECT = new PdfName("XObject"), SUBTYPE = new PdfName("Subtype"),
            IMAGE = new PdfName("Image"), FORM = new PdfName("Form"), MATRIX = new PdfName("Matrix");
        private readonly IRenderListener listener;
        private int depth;

        public PdfContentStreamProcessor(IRenderListener renderListener) { listener = renderListener; }

        public void ProcessContent(byte[] contentBytes, PdfDictionary resources)
        {
            Process(contentBytes, resources, new float[] { 1, 0, 0, 1, 0, 0 });
        }

        private void Process(byte[] content, PdfDictionary resources, float[] ctm)
        {
            Stack<float[]> saved = new Stack<float[]>();
            List<PdfObject> operands = new List<PdfObject>();
            PdfParser parser = new PdfParser(content, 0, null);
            PdfObject obj;
            while ((obj = parser.ReadObject()) != null)
            {
                if (!(obj is PdfLiteral))
                {
                    operands.Add(obj);
                    continue;
                }
                // Text-showing operators are not handled, so RenderText is never called.
                // iTextSharp's processor reports each piece of text to the listener.
                switch (obj.ToString())
                {
                    case "q": saved.Push(ctm); break;
                    case "Q": if (saved.Count > 0) ctm = saved.Pop(); break;
                    case "cm": if (operands.Count == 6) ctm = Multiply(operands.ConvertAll(o => o is PdfNumber ? ((PdfNumber)o).FloatValue : 0f).ToArray(), ctm); break;
                    case "BT": listener.BeginTextBlock(); break;
                    case "ET": listener.EndTextBlock(); break;
                    // Inline images are skipped without being reported. iTextSharp's processor
                    // passes them to RenderImage as well.
                    case "BI": SkipInlineImage(parser, content); break;
                    case "Do": if (operands.Count == 1) Do(operands[0] as PdfName, resources, ctm); break;
                }
                operands.Clear();
            }
        }

        private void Do(PdfName name, PdfDictionary resources, float[] ctm)
        {
            PdfDictionary xobjects = resources == null ? null : resources.GetAsDict(XOBJECT);
            PdfObject xref = xobjects == null || name == null ? null : xobjects.Get(name);
            PRStream stream = PdfReader.GetPdfObject(xref) as PRStream;
            if (stream == null) return;
            PdfName subtype = stream.GetAsName(SUBTYPE);
            if (IMAGE.Equals(subtype))
                listener.RenderImage(new ImageRenderInfo(ctm, xref as PdfIndirectReference, stream));
            else if (FORM.Equals(subtype) && depth < 32)
            {
                PdfArray m = stream.GetAsArray(MATRIX);
                depth++;
                Process(ContentByteUtils.GetContentBytesFromContentObject(stream), stream.GetAsDict(PdfName.RESOURCES) ?? resources,
                    m != null && m.Size == 6 ? Multiply(m.AsFloats(), ctm) : ctm);
                depth--;
            }
        }

        /// <summary>m × ctm, matrices written [a b c d e f].</summary>
        private static float[] Multiply(float[] m, float[] c)
        {
            return new float[] { m[0] * c[0] + m[1] * c[2], m[0] * c[1] + m[1] * c[3], m[2] * c[0] + m[3] * c[2],
                m[2] * c[1] + m[3] * c[3], m[4] * c[0] + m[5] * c[2] + c[4], m[4] * c[1] + m[5] * c[3] + c[5] };
        }

        /// <summary>Skips BI ... ID data EI; the data is binary, so EI is looked for between white space.</summary>
        private static void SkipInlineImage(PdfParser parser, byte[] buf)
        {
            PdfObject o;
            while ((o = parser.ReadObject()) != null && !(o is PdfLiteral && o.ToString() == "ID")) { }
            int i = parser.Pos + 1;
            while (i + 1 < buf.Length && !(buf[i] == 'E' && buf[i + 1] == 'I' && PdfParser.IsWhite(buf[i - 1])
                && (i + 2 == buf.Length || PdfParser.IsWhite(buf[i + 2])))) i++;
            parser.Pos = Math.Min(i + 2, buf.Length);
        }
    }

    public static class ContentByteUtils
    {
        /// <summary>The decoded bytes of a content stream, or of an array of them joined.</summary>
        public static byte[] GetContentBytesFromContentObject(PdfObject contentObject)
        {
            PdfObject o = PdfReader.GetPdfObject(contentObject);
            PdfStream s = o as PdfStream;
            return s != null ? PdfFilters.Decode(s.GetRawBytes(), s) : PdfReader.GetContentBytes(o);
        }
    }
}
