/*
 * Stand-in for iTextSharp 5 (not the real library): hands a page's text pieces with their positions to a
 * listener. The glyphs and their positions are read by PdfPig from the reader's document; they are handed on
 * in the page's user space.
 */
using System.Collections.Generic;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace iTextSharp.text.pdf
{
    public partial class PdfReader
    {
        /// <summary>The password the reader was opened with.</summary>
        internal byte[] Password { get { return password; } }
    }
}

namespace iTextSharp.text.pdf.parser
{
    public partial class PdfReaderContentParser
    {
        private readonly PdfReader reader;
        private PdfDocument document;

        public PdfReaderContentParser(PdfReader reader) { this.reader = reader; }

        /// <summary>Gives the listener one TextRenderInfo per text showing operation of the page, in the order drawn.</summary>
        public E ProcessContent<E>(int pageNumber, E renderListener) where E : IRenderListener
        {
            if (document == null)
            {
                ParsingOptions options = new ParsingOptions();
                if (reader.Password != null) options.Password = Encoding.UTF8.GetString(reader.Password);
                document = PdfDocument.Open(reader.SourceBytes, options);
            }
            Page page = document.GetPage(pageNumber);
            TransformationMatrix toUser = ToDisplaySpace(page).Inverse();
            List<TextRenderInfo> chars = new List<TextRenderInfo>();
            IReadOnlyList<Letter> letters = page.Letters;
            for (int i = 0; i < letters.Count; i++)
            {
                Letter l = letters[i];
                PdfRectangle box = l.GlyphRectangleLoose;
                if (!string.IsNullOrEmpty(l.Value))
                    chars.Add(new TextRenderInfo(l.Value, Line(toUser, l.StartBaseLine, l.EndBaseLine),
                        Line(toUser, box.TopLeft, box.TopRight), Line(toUser, box.BottomLeft, box.BottomRight)));
                if (chars.Count > 0 && (i + 1 == letters.Count || letters[i + 1].TextSequence != l.TextSequence))
                {
                    renderListener.RenderText(new TextRenderInfo(chars));
                    chars = new List<TextRenderInfo>();
                }
            }
            return renderListener;
        }

        /// <summary>The matrix PdfPig puts before a page's content: the crop box's corner moved to (0, 0), then turned
        /// by the page's rotation and moved back into view.</summary>
        private static TransformationMatrix ToDisplaySpace(Page page)
        {
            PdfRectangle crop = page.CropBox.Bounds;
            int rot = page.Rotation.Value;
            TransformationMatrix m = TransformationMatrix.GetTranslationMatrix(-crop.Left, -crop.Bottom);
            if (rot == 0) return m;
            TransformationMatrix r = TransformationMatrix.GetRotationMatrix(-rot);
            TransformationMatrix t = TransformationMatrix.GetTranslationMatrix(rot == 90 ? 0 : rot == 180 ? crop.Width : crop.Height,
                rot == 90 ? crop.Width : rot == 180 ? crop.Height : 0);
            return m.Multiply(r).Multiply(t);
        }

        private static LineSegment Line(TransformationMatrix m, PdfPoint start, PdfPoint end)
        {
            PdfPoint s = m.Transform(start), e = m.Transform(end);
            return new LineSegment(new Vector((float)s.X, (float)s.Y, 1), new Vector((float)e.X, (float)e.Y, 1));
        }
    }

    /// <summary>A piece of text drawn by one operation, or one of its characters, with its lines in user space.</summary>
    public partial class TextRenderInfo
    {
        private readonly string text;
        private readonly LineSegment baseline, ascentLine, descentLine;
        private readonly List<TextRenderInfo> characters;

        internal TextRenderInfo(string text, LineSegment baseline, LineSegment ascentLine, LineSegment descentLine)
        {
            this.text = text;
            this.baseline = baseline;
            this.ascentLine = ascentLine;
            this.descentLine = descentLine;
            characters = new List<TextRenderInfo> { this };
        }

        internal TextRenderInfo(List<TextRenderInfo> characters)
        {
            TextRenderInfo first = characters[0], last = characters[characters.Count - 1];
            StringBuilder sb = new StringBuilder();
            foreach (TextRenderInfo c in characters) sb.Append(c.text);
            text = sb.ToString();
            baseline = new LineSegment(first.baseline.GetStartPoint(), last.baseline.GetEndPoint());
            ascentLine = new LineSegment(first.ascentLine.GetStartPoint(), last.ascentLine.GetEndPoint());
            descentLine = new LineSegment(first.descentLine.GetStartPoint(), last.descentLine.GetEndPoint());
            this.characters = characters;
        }

        public string GetText() { return text; }
        public LineSegment GetBaseline() { return baseline; }
        public LineSegment GetAscentLine() { return ascentLine; }
        public LineSegment GetDescentLine() { return descentLine; }
        public List<TextRenderInfo> GetCharacterRenderInfos() { return characters; }
    }

    public partial class Vector
    {
        public const int I1 = 0, I2 = 1, I3 = 2;
        private readonly float[] vals;

        public Vector(float x, float y, float z) { vals = new[] { x, y, z }; }
        public float this[int index] { get { return vals[index]; } }
    }

    public partial class LineSegment
    {
        private readonly Vector start, end;

        public LineSegment(Vector startPoint, Vector endPoint) { start = startPoint; end = endPoint; }
        public Vector GetStartPoint() { return start; }
        public Vector GetEndPoint() { return end; }
    }

    /// <summary>Collects the text pieces of a page; the project's own part finds keywords among them.</summary>
    public partial class LocationTextExtractionStrategy : IRenderListener
    {
        private readonly List<TextRenderInfo> pieces = new List<TextRenderInfo>();

        public virtual void BeginTextBlock() { }
        public virtual void EndTextBlock() { }
        public virtual void RenderText(TextRenderInfo renderInfo) { pieces.Add(renderInfo); }
        public virtual void RenderImage(ImageRenderInfo renderInfo) { }
    }
}
