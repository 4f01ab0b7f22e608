namespace iTextSharp.text.pdf.parser
{
    public partial class LocationTextExtractionStrategy
    {
        /// <summary>
        /// 关键字在页面中的位置，每处一项"page,x,y"，以"|"连接
        /// </summary>
        public string GetKeywordLocation(int page, string keyword, bool ignoreCase)
        {
            throw new System.NotImplementedException();
        }
    }
}
