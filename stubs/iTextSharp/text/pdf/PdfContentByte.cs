/*
 * Stand-in for iTextSharp 5 (not the real library): page content, templates and imported pages.
 */
using System;

namespace iTextSharp.text.pdf
{
    public partial class PdfContentByte
    {
        public void AddTemplate(PdfTemplate template, float a, float b, float c, float d, float e, float f) { throw new NotImplementedException(); }
        public void AddImage(Image image) { throw new NotImplementedException(); }
    }

    public partial class PdfTemplate : PdfContentByte
    {
    }

    public partial class PdfImportedPage : PdfTemplate
    {
    }
}
