/*
 * Stand-in for iTextSharp 5 (not the real library): the signature field being added, its look,
 * and the reserved /Contents that the signature fills.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace iTextSharp.text.pdf
{
    public partial class PdfSignatureAppearance
    {
        public enum RenderingMode { DESCRIPTION, NAME_AND_DESCRIPTION, GRAPHIC_AND_DESCRIPTION, GRAPHIC }

        private readonly PdfStamper stamper;
        private readonly string newFieldName;
        private string fieldName;
        private Rectangle rect;
        private int page = 1;
        private PdfTemplate appearance;
        private bool cacheAppearance = true;
        private byte[] file;
        private long contentsStart, contentsEnd;
        private bool closed;

        internal PdfSignatureAppearance(PdfStamper stamper)
        {
            this.stamper = stamper;
            SignDate = DateTime.Now;
            IDictionary<string, AcroFields.Item> fields = stamper.Reader.AcroFields.Fields;
            for (int n = 1; ; n++)
            {
                string name = "Signature" + n;
                bool used = false;
                foreach (string f in fields.Keys) used |= f == name || f.StartsWith(name + "_");
                if (!used) { newFieldName = name; break; }
            }
        }

        /// <summary>The signature field's name: the one given to SetVisibleSignature, else a new unique "Signature&lt;n&gt;".</summary>
        public string FieldName { get { return fieldName ?? newFieldName; } }
        public Image SignatureGraphic { get; set; }
        public RenderingMode SignatureRenderingMode { get; set; }
        public Org.BouncyCastle.X509.X509Certificate Certificate { get; set; }
        public string Reason { get; set; }
        public string Location { get; set; }
        public string Contact { get; set; }
        public DateTime SignDate { get; set; }
        public PdfDictionary CryptoDictionary { get; set; }
        public bool Acro6Layers { get; set; }
        public string Layer2Text { get; set; }

        /// <summary>The rectangle (in the page as it is shown, rotation applied) and page of the signature;
        /// a null field name keeps the name set before.</summary>
        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            rect = new Rectangle(Math.Min(pageRect.Left, pageRect.Right), Math.Min(pageRect.Bottom, pageRect.Top),
                Math.Max(pageRect.Left, pageRect.Right), Math.Max(pageRect.Bottom, pageRect.Top));
            this.page = page;
            if (fieldName != null) this.fieldName = fieldName;
        }

        public bool IsInvisible() { return rect == null || rect.Width == 0 || rect.Height == 0; }

        internal PdfStamper Stamper { get { return stamper; } }
        internal int PageRotation(int pageNum) { return stamper.Reader.GetPageRotation(pageNum); }

        /// <summary>The look of the signature: a form XObject with the seal picture scaled into the rectangle,
        /// drawn with SignatureGraphicGState when set, turned so that it stands upright on a rotated page.</summary>
        public PdfTemplate GetAppearance()
        {
            if (appearance != null) return appearance;
            float w = IsInvisible() ? 0 : rect.Width, h = IsInvisible() ? 0 : rect.Height;
            int rotation = PageRotation(page);
            bool turned = rotation == 90 || rotation == 270;
            PdfTemplate t = new PdfTemplate(stamper.Writer, turned ? h : w, turned ? w : h);
            if (SignatureGraphic != null && w > 0 && h > 0)
            {
                if (SignatureGraphicGState != null) t.SetGState(SignatureGraphicGState);
                PdfName name = t.AddResource(PdfName.XOBJECT, SignatureGraphic.GetXObject(stamper.Writer), "Img");
                float[] m = rotation == 90 ? new[] { 0, w, -h, 0, h, 0 } : rotation == 180 ? new[] { -w, 0, 0, -h, w, h }
                    : rotation == 270 ? new[] { 0, -w, h, 0, 0, w } : new[] { w, 0, 0, h, 0, 0 };
                t.SaveState();
                t.ConcatCTM(m[0], m[1], m[2], m[3], m[4], m[5]);
                t.SetLiteral(name + " Do\n");
                t.RestoreState();
            }
            if (cacheAppearance) appearance = t;
            return t;
        }

        /// <summary>Forgets the appearance made so far; the next GetAppearance draws anew. With keep true the
        /// next one is kept as the signature's own, with false it is made for another field only.</summary>
        internal void ForgetAppearance(bool keep)
        {
            appearance = null;
            cacheAppearance = keep;
        }

        /// <summary>Adds the signature field, writes the signature dictionary (at RefSig) with /Contents and
        /// /ByteRange reserved, and the whole incremental update; the file is kept until Close.</summary>
        public void PreClose(Dictionary<PdfName, int> exclusionSizes)
        {
            PdfWriter writer = stamper.Writer;
            PdfIndirectReference refSig = RefSig ?? writer.PdfIndirectReference;
            PdfFormField field = PdfFormField.CreateSignature(writer);
            field.FieldName = FieldName;
            field.Put(PdfName.V, refSig);
            field.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
            field.Page = page;
            field.SetWidget(IsInvisible() ? new Rectangle(0, 0) : rect, null);
            if (!IsInvisible())
            {
                ForgetAppearance(true);
                field.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, GetAppearance());
            }
            stamper.AddAnnotation(field, page);

            int size = exclusionSizes[PdfName.CONTENTS];
            PdfDictionary sig = CryptoDictionary ?? new PdfSignature(PdfName.ADOBE_PPKLITE, PdfName.ADBE_PKCS7_DETACHED);
            sig.Put(PdfName.BYTERANGE, new PdfLiteral("[" + new string(' ', 60) + "]"));
            sig.Put(PdfName.CONTENTS, new PdfLiteral("<" + new string('0', size - 2) + ">"));
            writer.AddToBody(sig, refSig);
            stamper.ApplySignatureChanges();

            file = writer.body.ToArray();
            long at = writer.OffsetOf(refSig.Number);
            long br = IndexOf(file, "/ByteRange [", at) + "/ByteRange [".Length;
            contentsStart = IndexOf(file, "/Contents <", at) + "/Contents ".Length;
            contentsEnd = contentsStart + size;
            byte[] ranges = System.Text.Encoding.ASCII.GetBytes("0 " + contentsStart + " " + contentsEnd + " " + (file.Length - contentsEnd));
            Array.Copy(ranges, 0, file, br, ranges.Length);
        }

        private static long IndexOf(byte[] buf, string what, long from)
        {
            byte[] w = System.Text.Encoding.ASCII.GetBytes(what);
            for (long i = from; i + w.Length <= buf.Length; i++)
            {
                int k = 0;
                while (k < w.Length && buf[i + k] == w[k]) k++;
                if (k == w.Length) return i;
            }
            throw new InvalidOperationException(what + " not found in the signature dictionary");
        }

        /// <summary>The bytes the signature covers: the file without the reserved /Contents.</summary>
        public Stream GetRangeStream()
        {
            MemoryStream ms = new MemoryStream();
            ms.Write(file, 0, (int)contentsStart);
            ms.Write(file, (int)contentsEnd, (int)(file.Length - contentsEnd));
            ms.Position = 0;
            return ms;
        }

        /// <summary>Puts the signature (/Contents of update) into the reserved space and writes the file out.</summary>
        public void Close(PdfDictionary update)
        {
            if (closed) return;
            PdfObject contents = update.Get(PdfName.CONTENTS);
            PdfString str = contents as PdfString;
            int room = (int)(contentsEnd - contentsStart);
            if (str != null && str.IsHexWriting() && str.GetOriginalBytes().Length * 2 + 2 < room)
            {
                byte[] padded = new byte[(room - 2) / 2];
                Array.Copy(str.GetOriginalBytes(), padded, str.GetOriginalBytes().Length);
                contents = new PdfString(padded, true);
            }
            MemoryStream ms = new MemoryStream();
            contents.ToPdf(null, ms);
            if (ms.Length > room) throw new IOException("The signature does not fit in the space reserved for it.");
            ms.ToArray().CopyTo(file, contentsStart);
            closed = true;
            stamper.Writer.WriteSignedFile(file);
        }
    }

    public partial class PdfAnnotation : PdfDictionary
    {
        public static readonly PdfName APPEARANCE_NORMAL = PdfName.N;
        public const int FLAGS_PRINT = 4, FLAGS_LOCKED = 128;

        public int Flags { set { Put(PdfName.F, new PdfNumber(value)); } }
        /// <summary>The reference the annotation is written at, once it has one.</summary>
        public PdfIndirectReference IndirectReference { get; set; }
    }

    public partial class PdfFormField : PdfAnnotation
    {
        private PdfWriter writer;
        private int page;

        /// <summary>A signature field that is its own widget annotation.</summary>
        public static PdfFormField CreateSignature(PdfWriter writer)
        {
            PdfFormField field = new PdfFormField { writer = writer };
            field.Put(PdfName.FT, PdfName.SIG);
            field.Put(PdfName.TYPE, PdfName.ANNOT);
            field.Put(PdfName.SUBTYPE, PdfName.WIDGET);
            return field;
        }

        public string FieldName { set { Put(PdfName.T, new PdfString(value)); } }
        /// <summary>The page the widget goes on (set before SetWidget).</summary>
        public int Page { set { page = value; } }

        /// <summary>The widget's rectangle, given in the page as it is shown: on a rotated page of a document
        /// being signed it is turned into the page's own space.</summary>
        public void SetWidget(Rectangle rect, PdfName highlight)
        {
            Rectangle r = rect;
            PdfSignatureAppearance sap = writer == null ? null : writer.SignatureAppearance;
            if (sap != null && page > 0 && sap.PageRotation(page) != 0)
            {
                Rectangle m = sap.Stamper.Reader.GetPageSize(page);
                float sx = m.Left + m.Right, sy = m.Bottom + m.Top;
                switch (sap.PageRotation(page))
                {
                    case 90: r = new Rectangle(sx - rect.Top, rect.Left, sx - rect.Bottom, rect.Right); break;
                    case 180: r = new Rectangle(sx - rect.Right, sy - rect.Top, sx - rect.Left, sy - rect.Bottom); break;
                    case 270: r = new Rectangle(rect.Bottom, sy - rect.Right, rect.Top, sy - rect.Left); break;
                }
            }
            Put(PdfName.RECT, new PdfArray(new float[] { r.Left, r.Bottom, r.Right, r.Top }));
            if (highlight != null) Put(new PdfName("H"), highlight);
        }

        public void SetAppearance(PdfName key, PdfTemplate template)
        {
            PdfDictionary ap = GetAsDict(PdfName.AP);
            if (ap == null) Put(PdfName.AP, ap = new PdfDictionary());
            ap.Put(key, template.GetReference());
        }
    }

    public partial class PdfSignature : PdfDictionary
    {
        public PdfSignature(PdfName filter, PdfName subFilter) : base(PdfName.SIG)
        {
            Put(PdfName.FILTER, filter);
            Put(PdfName.SUBFILTER, subFilter);
        }
        public PdfDate Date { set { Put(PdfName.M, value); } }
        public string Name { set { Put(PdfName.NAME, new PdfString(value)); } }
        public string Reason { set { Put(PdfName.REASON, new PdfString(value)); } }
        public string Location { set { Put(PdfName.LOCATION, new PdfString(value)); } }
        public string Contact { set { Put(PdfName.CONTACTINFO, new PdfString(value)); } }
    }

    /// <summary>A date as PDF writes it: D:YYYYMMDDHHmmSS+HH'mm'.</summary>
    public class PdfDate : PdfString
    {
        public PdfDate(DateTime d) : base(Format(d)) { }
        public PdfDate() : this(DateTime.Now) { }

        private static string Format(DateTime d)
        {
            TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(d);
            string z = off == TimeSpan.Zero ? "Z" : (off < TimeSpan.Zero ? "-" : "+") + Math.Abs(off.Hours).ToString("00") + "'" + Math.Abs(off.Minutes).ToString("00") + "'";
            return "D:" + d.ToString("yyyyMMddHHmmss") + z;
        }

        /// <summary>The local time of a PDF date (D:YYYYMMDDHHmmSSOHH'mm', trailing parts optional);
        /// DateTime.MinValue when it cannot be read.</summary>
        public static DateTime Decode(string s)
        {
            try
            {
                if (s.StartsWith("D:")) s = s.Substring(2);
                int[] f = { 0, 1, 1, 0, 0, 0 };
                int[] widths = { 4, 2, 2, 2, 2, 2 };
                int pos = 0;
                for (int i = 0; i < 6 && pos + widths[i] <= s.Length && char.IsDigit(s[pos]); pos += widths[i], i++)
                    f[i] = int.Parse(s.Substring(pos, widths[i]));
                DateTime d = new DateTime(f[0], f[1], f[2], f[3], f[4], f[5]);
                if (pos >= s.Length) return d;
                if (s[pos] == 'Z') return DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime();
                int sign = s[pos] == '-' ? -1 : 1;
                string[] off = s.Substring(pos + 1).Split('\'');
                TimeSpan offset = new TimeSpan(int.Parse(off[0]), off.Length > 1 && off[1].Length > 0 ? int.Parse(off[1]) : 0, 0);
                return DateTime.SpecifyKind(d - TimeSpan.FromTicks(sign * offset.Ticks), DateTimeKind.Utc).ToLocalTime();
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }
    }
}
