namespace iTextSharp.text.pdf
{
    public partial class AcroFields
    {
        /// <summary>
        /// 签名覆盖文档的检查方式
        /// </summary>
        public enum SignatureCovertCheckType
        {
            NoCheckCover = 0,
            CheckCoveredEntire = 1,
            CheckCoveredRevision = 2,
        }
    }
}

namespace iTextSharp.text.pdf
{
    public partial class AcroFields
    {
        public bool SignatureCoversWholeDocumentEx(string name, SignatureCovertCheckType checkType)
        {
            throw new System.NotImplementedException();
        }

        public string GetSignCertB64(string name)
        {
            throw new System.NotImplementedException();
        }

        public PdfObject GetNormalAppearance(string name)
        {
            throw new System.NotImplementedException();
        }

        public System.IO.Stream ExtractLastRevision(string name)
        {
            throw new System.NotImplementedException();
        }
    }
}
