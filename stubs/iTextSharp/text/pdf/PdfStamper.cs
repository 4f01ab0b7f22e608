/*
 * Stand-in for iTextSharp 5 (not the real library): changes an existing PDF, written whole or
 * appended as an incremental update.
 */
using System;
using System.IO;

namespace iTextSharp.text.pdf
{
    public partial class PdfStamper
    {
        public PdfStamper(PdfReader reader, Stream os) { throw new NotImplementedException(); }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append) { throw new NotImplementedException(); }

        public PdfReader Reader { get { throw new NotImplementedException(); } }
        public PdfWriter Writer { get { throw new NotImplementedException(); } }
        public PdfSignatureAppearance SignatureAppearance { get { throw new NotImplementedException(); } }
        public bool FormFlattening { set { throw new NotImplementedException(); } }
        public bool AnnotationFlattening { set { throw new NotImplementedException(); } }
        public bool FreeTextFlattening { set { throw new NotImplementedException(); } }
        public PdfContentByte GetOverContent(int pageNum) { throw new NotImplementedException(); }
        public PdfContentByte GetUnderContent(int pageNum) { throw new NotImplementedException(); }
        public void AddAnnotation(PdfAnnotation annot, int page) { throw new NotImplementedException(); }
        public void Close() { throw new NotImplementedException(); }
    }

    public static class PdfEncryptor
    {
        public static void Encrypt(PdfReader reader, Stream os, bool strength, string userPassword, string ownerPassword, int permissions) { throw new NotImplementedException(); }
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
}
