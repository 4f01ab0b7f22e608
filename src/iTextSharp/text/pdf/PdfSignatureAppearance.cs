/*
 * Adds two settable properties to the appearance builder, a graphics state for drawing the seal
 * image and the signature dictionary reference, plus a reset that simply calls ForgetAppearance.
 */
namespace iTextSharp.text.pdf
{
    public partial class PdfSignatureAppearance
    {
        /// <summary>
        /// 印章图片绘制时使用的图形状态（混合模式）
        /// </summary>
        public PdfGState SignatureGraphicGState { get; set; }

        /// <summary>
        /// 签名字典的引用，多印章域的/V预先指向它
        /// </summary>
        public PdfIndirectReference RefSig { get; set; }

        /// <summary>
        /// 重置外观模板，使下一次GetAppearance按当前印章重新生成；
        /// isReset为false时生成的模板只给其他印章域用，为true时恢复为签名域自身的外观
        /// </summary>
        public void ResetPdfTemplate(bool isReset)
        {
            ForgetAppearance(isReset);
        }
    }
}
