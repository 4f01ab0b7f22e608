/*
 * Stand-in for iTextSharp 5 (not the real library): walks a content stream and tells a listener
 * about the text and the pictures it draws.
 */
using System;
using System.Collections.Generic;

namespace iTextSharp.text.pdf.parser
{
    public interface IRenderListener
    {
        void BeginTextBlock();
        void RenderText(TextRenderInfo renderInfo);
        void EndTextBlock();
        void RenderImage(ImageRenderInfo renderInfo);
    }

    public partial class TextRenderInfo
    {
    }

    public partial class ImageRenderInfo
    {
        public PdfImageObject GetImage() { throw new NotImplementedException(); }
        public PdfIndirectReference GetRef() { throw new NotImplementedException(); }
    }

    public partial class PdfImageObject
    {
        public PdfImageObject(PRStream stream) { throw new NotImplementedException(); }
        public System.Drawing.Image GetDrawingImage() { throw new NotImplementedException(); }
        public PdfDictionary GetDictionary() { throw new NotImplementedException(); }
    }

    public partial class PdfContentStreamProcessor
    {
        public PdfContentStreamProcessor(IRenderListener renderListener) { throw new NotImplementedException(); }
        public void ProcessContent(byte[] contentBytes, PdfDictionary resources) { throw new NotImplementedException(); }
    }

    public static class ContentByteUtils
    {
        public static byte[] GetContentBytesFromContentObject(PdfObject contentObject) { throw new NotImplementedException(); }
    }

    public partial class PdfReaderContentParser
    {
        public PdfReaderContentParser(PdfReader reader) { throw new NotImplementedException(); }
        public E ProcessContent<E>(int pageNumber, E renderListener) where E : IRenderListener { throw new NotImplementedException(); }
    }

    public partial class LocationTextExtractionStrategy : IRenderListener
    {
        public virtual void BeginTextBlock() { }
        public virtual void EndTextBlock() { }
        public virtual void RenderText(TextRenderInfo renderInfo) { throw new NotImplementedException(); }
        public virtual void RenderImage(ImageRenderInfo renderInfo) { }
    }
}
