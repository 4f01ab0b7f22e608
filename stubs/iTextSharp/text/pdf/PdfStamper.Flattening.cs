/*
 * Stand-in for iTextSharp 5 (not the real library): drawing the looks of fields and annotations
 * into the page content.
 */
using System;

namespace iTextSharp.text.pdf
{
    public partial class PdfStamper
    {
        private void FlattenAnnotations()
        {
            throw new NotImplementedException();
        }
    }
}
