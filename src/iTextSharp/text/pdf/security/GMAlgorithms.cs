/*
 * Registers Chinese SM algorithm OIDs: two are added as SM3 digests through Add, and three are
 * mapped to the SM2 key algorithm in the algorithms table.
 */
namespace iTextSharp.text.pdf.security
{
    /// <summary>
    /// 国密算法：SM3摘要，SM2签名（sm2sign-with-sm3 也给出其摘要SM3）
    /// </summary>
    public static partial class DigestAlgorithms
    {
        static partial void AddOwnDigests()
        {
            Add("1.2.156.10197.1.401", "SM3", true);
            Add("1.2.156.10197.1.501", "SM3");
        }
    }

    public static partial class EncryptionAlgorithms
    {
        static partial void AddOwnAlgorithms()
        {
            // sm2 曲线/公钥, sm2sign, sm2sign-with-sm3
            algorithms["1.2.156.10197.1.301"] = "SM2";
            algorithms["1.2.156.10197.1.301.1"] = "SM2";
            algorithms["1.2.156.10197.1.501"] = "SM2";
        }
    }
}
