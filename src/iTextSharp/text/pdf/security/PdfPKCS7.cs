namespace iTextSharp.text.pdf.security
{
    public partial class PdfPKCS7
    {
        /// <summary>
        /// 验签结果，供TGVerify.GetXMLString输出；国密签章时保存原文摘要与SES_Signature
        /// </summary>
        public struct TG_VerfiyResult
        {
            public string filterSubtype;
            public bool verifyResult;
            public bool absentEncContDigestCompare;
            public bool verifyRSAdata;
            public bool encContDigestCompare;
            public bool isSES_Signature;
            public byte[] srcDigest;
            public byte[] signedValue;
            public string tgsVerifyEx;
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    public partial class PdfPKCS7
    {
        public TG_VerfiyResult GetTGVerifyResult()
        {
            throw new System.NotImplementedException();
        }
    }
}
