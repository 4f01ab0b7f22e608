/*
 * Both values are const, so the compiler copies them into each caller, and changing one means
 * rebuilding those callers.
 */
namespace Org.BouncyCastle.Crypto
{
    /// <summary>
    /// SM2签名值r、s的长度（字节）及其十六进制文本的基数
    /// </summary>
    public class SM2
    {
        public const int SM2_KEY_LEN = 32;
        public const int SM2_INT_RADIX = 16;
    }
}
