/*
 * Reads signing options from the CaltaLio section of PelvivelV5.ini in the TGUtils.DllPath folder
 * through the Win32 profile functions. Each public static field is filled once, in declaration
 * order, when TGConfig is first used. Edits to the file therefore take effect only in a new
 * process. The int reader returns the file's value or the given default. The string reader logs
 * through tgLog and falls back to its default if the call throws.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CaltaLio
{
    //TG签章配置文件类，用于读取ini配置文件中的参数
    internal class TGConfig
    {
        #region 静态只读变量类
     
        /// <summary>
        /// 是否记录日志
        /// </summary>
        public static int IsWriteLog = TGConfig.GetConfigByKey("isWriteLog", 1);
        /// <summary>
        /// 是否进行签章完整性验证
        /// </summary>
        public static int IsVerifyAll = TGConfig.GetConfigByKey("isVerifyAll", 0);
        /// <summary>
        /// 生成签章自动转区域坐标
        /// </summary>
        public static int IsCovertSealArea = TGConfig.GetConfigByKey("isCovertSealArea", 1);
        /// <summary>
        /// 是否添加签章域信息
        /// </summary>
        public static int IsSignInPage = TGConfig.GetConfigByKey("isSignInPage", 1);
        /// <summary>
        /// 是否使用新的灰度化功能
        /// </summary>
        public static int IsUseNewToGray = TGConfig.GetConfigByKey("isUseNewToGray", 1);

        /// <summary>
        /// 是否格式化pdf文档,该配置主要用于PDF解密中如果文档有密码则返回错误
        /// </summary>
        public static int IsFormartPDF = TGConfig.GetConfigByKey("isFormartPDF", 0);
        /// <summary>
        /// 是否攻将PDF中非灰度色彩转为灰度色彩
        /// </summary>
        public static int ConvToGrayFlag = TGConfig.GetConfigByKey("ConvToGrayFlag", 1);
        /// <summary>
        /// 是否把生成的国密SM2签名封装为PKCS8格式
        /// </summary>
        public static int IsUseGMSM2Seal = TGConfig.GetConfigByKey("IsUseGMSM2Seal", 0);

        /// <summary>
        /// 添加png印章时指定gstate状态，字符串集合以，分割 此配置为字符串
        /// 例如：SealGState = "/GsT1,/GsT6"
        /// </summary>
        public static string SealGState = TGConfig.GetConfigByKey("SealGState", "");
        #endregion 静态只读变量类


        /// <summary>
        /// GetPrivateProfileInt returns nDefault when the section, key or file is missing, so the
        /// defaults above apply whenever the ini file is absent.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        /// <summary>
        /// 得到ini配置文件中的int值
        /// </summary>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int GetConfigByKey(string key, int defaultValue)
        {

            string fileName = TGUtils.DllPath + "\\PelvivelV5.ini";
            int result = TGConfig.GetPrivateProfileInt("CaltaLio", key, defaultValue, fileName);
            return result;
        }

        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(string section, string key, string def, byte[] retVal, int size, string filePath);

        /// <summary>
        /// 得到ini配置文件中的string值
        /// </summary>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string GetConfigByKey(string key, string defaultValue)
        {
            string result = defaultValue;
            try
            {
                string fileName = TGUtils.DllPath + "\\PelvivelV5.ini";
                // The 128-byte buffer holds at most 127 bytes of value plus the terminating null,
                // so longer values come back truncated.
                byte[] byTemp = new byte[128];
                // No CharSet is given, so the ANSI entry point is bound. The return value is the
                // count of characters copied, not counting the terminating null.
                int length = TGConfig.GetPrivateProfileString("CaltaLio", key, defaultValue, byTemp, 128, fileName);
                // Only the copied length is decoded, so leftover zero bytes are excluded; for
                // example the value /GsT1,/GsT6 gives length 11 and an 11-character string.
                result = Encoding.UTF8.GetString(byTemp, 0, length);
            }
            catch (Exception ex)
            {
                // IsWriteLog is the first field initialized, so its value is already set if tgLog
                // checks it during TGConfig's own initialization.
                tgLog.logWrite(ex);
            }
            return result;
        }
    }
}
