/*
 * Stand-in for iTextSharp 5 (not the real library): a stamper that adds a signature.
 */
using System;
using System.IO;

namespace iTextSharp.text.pdf
{
    public partial class PdfStamper
    {
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append) { throw new NotImplementedException(); }

        public PdfSignatureAppearance SignatureAppearance { get { throw new NotImplementedException(); } }
    }
}
