/*
 * Stand-in for iTextSharp 5 (not the real library): a document built page by page. Pictures are
 * placed top down inside the margins; one that does not fit on the page starts a new page.
 */
using System;
using iTextSharp.text.pdf;

namespace iTextSharp.text
{
    public partial class Document
    {
        private Rectangle pageSize;
        private float marginLeft, marginRight, marginTop, marginBottom;
        private PdfWriter writer;
        private bool open;
        private bool pageEmpty = true;
        // the page being made: its size and margins as they were when it started
        private Rectangle curSize;
        private float curLeft, curTop, curBottom, curY;

        public Document(Rectangle pageSize) : this(pageSize, 36, 36, 36, 36) { }

        public Document(Rectangle pageSize, float marginLeft, float marginRight, float marginTop, float marginBottom)
        {
            this.pageSize = pageSize;
            SetMargins(marginLeft, marginRight, marginTop, marginBottom);
        }

        internal void AddWriter(PdfWriter writer) { this.writer = writer; }

        public void Open()
        {
            if (open) return;
            open = true;
            StartPage();
        }

        public bool IsOpen() { return open; }

        /// <summary>The size of the pages started from now on (its rotation becomes the page's /Rotate).</summary>
        public bool SetPageSize(Rectangle pageSize)
        {
            this.pageSize = pageSize;
            return true;
        }

        public bool SetMargins(float marginLeft, float marginRight, float marginTop, float marginBottom)
        {
            this.marginLeft = marginLeft; this.marginRight = marginRight; this.marginTop = marginTop; this.marginBottom = marginBottom;
            return true;
        }

        /// <summary>Ends the page and starts the next; an empty page is started again with the current size instead.</summary>
        public bool NewPage()
        {
            if (!open) return false;
            bool added = !IsPageEmpty();
            if (added) writer.EndPage(curSize);
            StartPage();
            return added;
        }

        private bool IsPageEmpty() { return pageEmpty && writer.DirectContent.IsEmpty(); }

        private void StartPage()
        {
            curSize = pageSize;
            curLeft = pageSize.Left + marginLeft;
            curTop = pageSize.Top - marginTop;
            curBottom = pageSize.Bottom + marginBottom;
            curY = curTop;
            pageEmpty = true;
            writer.StartPage();
        }

        /// <summary>Places the picture at the left margin below what the page holds, on a new page when it does not fit.</summary>
        public bool Add(Image element)
        {
            if (!open) throw new DocumentException("The document is not open.");
            float h = element.ScaledHeight;
            if (!pageEmpty && curY - h < curBottom - 0.001f) NewPage();
            element.SetAbsolutePosition(curLeft, curY - h);
            writer.DirectContent.AddImage(element);
            curY -= h;
            pageEmpty = false;
            return true;
        }

        public void Close()
        {
            if (!open) return;
            if (!IsPageEmpty()) writer.EndPage(curSize);
            open = false;
            writer.Close();
        }
    }

    public class DocumentException : Exception
    {
        public DocumentException(string message) : base(message) { }
    }
}
