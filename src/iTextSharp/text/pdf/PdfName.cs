/*
 * Three name instances created once when the class initializes, and shared wherever these
 * signature names are written or compared.
 */
namespace iTextSharp.text.pdf
{
    /// <summary>
    /// 国密签章使用的过滤器与子过滤器名称
    /// </summary>
    public partial class PdfName
    {
        public static readonly PdfName GM_PKILITE = new PdfName("GM.PKILite");
        public static readonly PdfName GM_SM2SEAL = new PdfName("GM.sm2seal");
        public static readonly PdfName TG_GB_DETACHED = new PdfName("TG.GB.detached");
    }
}
