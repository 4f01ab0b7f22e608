/*
 * Stand-in for iTextSharp 5 (not the real library): writes a new PDF for a Document.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace iTextSharp.text.pdf
{
    public partial class PdfWriter
    {
        public static PdfWriter GetInstance(Document document, Stream os) { throw new NotImplementedException(); }

        public PdfContentByte DirectContent { get { throw new NotImplementedException(); } }
        public Rectangle CropBoxSize { set { throw new NotImplementedException(); } }
        public IList<Dictionary<string, object>> Outlines { set { throw new NotImplementedException(); } }
        /// <summary>A new reference, reserved for an object written later.</summary>
        public PdfIndirectReference PdfIndirectReference { get { throw new NotImplementedException(); } }
        public PdfImportedPage GetImportedPage(PdfReader reader, int pageNumber) { throw new NotImplementedException(); }
        public void Close() { throw new NotImplementedException(); }
    }
}
