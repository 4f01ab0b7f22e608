namespace iTextSharp.text.pdf.converter
{
    /// <summary>
    /// 将页面内容中的颜色与图片转为灰度
    /// </summary>
    public class PdfContentToGrayscaleConverter
    {
        public void Convert(PdfReader reader, int page, bool last)
        {
            throw new System.NotImplementedException();
        }
    }
}
