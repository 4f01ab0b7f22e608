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

        public string FieldName { get { throw new NotImplementedException(); } }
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

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName) { throw new NotImplementedException(); }
        public bool IsInvisible() { throw new NotImplementedException(); }
        public PdfTemplate GetAppearance() { throw new NotImplementedException(); }
        public void PreClose(Dictionary<PdfName, int> exclusionSizes) { throw new NotImplementedException(); }
        public Stream GetRangeStream() { throw new NotImplementedException(); }
        public void Close(PdfDictionary update) { throw new NotImplementedException(); }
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
        public static PdfFormField CreateSignature(PdfWriter writer) { throw new NotImplementedException(); }

        public string FieldName { set { Put(PdfName.T, new PdfString(value)); } }
        public int Page { set { throw new NotImplementedException(); } }
        public void SetWidget(Rectangle rect, PdfName highlight) { throw new NotImplementedException(); }
        public void SetAppearance(PdfName key, PdfTemplate template) { throw new NotImplementedException(); }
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
    }
}
