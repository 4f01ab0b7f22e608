/*
 * Stand-in for iTextSharp 5 (not the real library): a document being built page by page.
 */
using System;

namespace iTextSharp.text
{
    public partial class Document
    {
        public Document(Rectangle pageSize) : this(pageSize, 36, 36, 36, 36) { }
        public Document(Rectangle pageSize, float marginLeft, float marginRight, float marginTop, float marginBottom) { throw new NotImplementedException(); }

        public void Open() { throw new NotImplementedException(); }
        public bool IsOpen() { throw new NotImplementedException(); }
        public bool NewPage() { throw new NotImplementedException(); }
        public bool SetPageSize(Rectangle pageSize) { throw new NotImplementedException(); }
        public bool SetMargins(float marginLeft, float marginRight, float marginTop, float marginBottom) { throw new NotImplementedException(); }
        public bool Add(Image element) { throw new NotImplementedException(); }
        public void Close() { throw new NotImplementedException(); }
    }
}
