using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Collections;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Reflection;

namespace CaltaLio
{
    internal class TGUtils
    {
        // 取系统的缓存文件夹路径
        public static string TempPath = Path.GetTempPath();
        public static string DllPath = Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
        public static string DataTimeFormart = "yyyy-MM-dd HH:mm:ss";
        private static int m_TmpFileCount = 0;

        public static string GenSignMethod(string digestAlg, string encryptionAlg)
        {
            string method = DigestAlgorithms.GetDigest(digestAlg) + "With" + EncryptionAlgorithms.GetAlgorithm(encryptionAlg);
            return method;
        }

        public static string GenTempFile()
        {
            m_TmpFileCount ++;
            string file = TempPath + "tgpdfv5_" + Environment.TickCount.ToString() + m_TmpFileCount.ToString() + ".tmp";
            return file;
        }

        // 所有签章生成的临时文件流都是通过此函数生成的，可在FILE_SHARE_DELETE执行删除操作
        public static Stream CreateFileStream(string filePath = null)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                filePath = GenTempFile();
            }
            FileStream strm = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Delete);
            return strm;
        }

        public static void FileStreamRelease(FileStream fStream, bool isDeleteFile = true)
        {
            try
            {
                if (null != fStream)
                {
                    string fileName = fStream.Name;
                    fStream.Close();
                    if (isDeleteFile)
                    {
                        File.Delete(fileName);
                    }
                    fStream = null;
                }
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
            }
        }

        public static byte[] ComputeHash(Stream stream, String hashAlgorithm)
        {
            byte[] hash = DigestAlgorithms.Digest(stream, hashAlgorithm);
            return hash;
        }

        //判断给定的字符数组是否为UTF-8编码
        public static bool IsUTF8(byte[] bytes)
        {
            int encodingBytes = 1;//编码字节个数
            for (int i = 0; i < bytes.Length; i++)
            {
                byte currentByte = bytes[i];

                if (encodingBytes == 1)
                {
                    if (currentByte >= 0x80)//不是ANS码
                    {   
                        while (((currentByte <<= 1) & 0x80) != 0)//统计编码字节的个数
                        {
                            encodingBytes++;
                        }
                        if (encodingBytes == 1 || encodingBytes > 6)
                        {
                            return false;//单个字节则不符合UTF8格式
                        }
                    }
                }
                else
                {
                    if ((currentByte & 0xC0) != 0x80)
                    {//不是UTF-8格式的话
                        return false;
                    }
                    encodingBytes--;//每多一个UTF-8编码字节就引用一次统计个数的变量
                }
            }
            if (encodingBytes > 1)
            {
                return false;  //符合codingBytes个多字节的规则，但字节数不够
            }
            return true;
        }

        public static string ConvertFormUTF8(byte[] bytes)
        {
            byte[] destBytes = Encoding.Convert(Encoding.UTF8, Encoding.Default, bytes);
            string destString = Encoding.Default.GetString(destBytes);
            return destString;
        }

        public static bool CheckFileWritePower(string filePath, bool isThrow, bool isDelete = false)
        {
            bool ret = true;
            if (File.Exists(filePath))
            { 
                FileStream strm = null;
                try
                {
                    if (isDelete)
                    {
                        File.Delete(filePath);
                    }
                    else
                    {
                        ret = false;
                        strm = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                        ret = strm.CanWrite;
                    }
                }
                catch (Exception ex)
                {
                    ret = false;
                    tgLog.logWrite(ex);
                }
                finally
                {
                    if (null != strm) strm.Close();
                }
                if (!ret)
                {
                    if (isThrow)
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_FILE_WITHOUT_PERMISSION);
                    }
                }
            }
            return ret;
        }

        public static bool FileCopy(string sourceFileName, string destFileName, bool isThrow)
        {
            bool ret = true;
            try
            {
                // 判断目录是否存在，如果不存在则创建，否则文件Copy会失败
                string dir = Path.GetDirectoryName(destFileName);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.Copy(sourceFileName, destFileName, true);
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
                ret = false;
            }
            if (ret) return ret;

            FileStream infile = null;
            FileStream outfile = null;
            try
            {
                ret = false;
                infile = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read);
                outfile = new FileStream(destFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                int bufferLen = 1024;
                byte[] buffer = new byte[bufferLen];
                int offset = 0;
                int readLen = 0;
                do
                {
                    readLen = bufferLen;
                    readLen = infile.Read(buffer, offset, readLen);
                    if (0 < readLen)
                    {
                        outfile.Write(buffer, offset, readLen);
                    }
                } while (0 < readLen);
                outfile.Flush();
                ret = true;
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);
            }
            finally
            {
                if (null != infile) infile.Close();
                if (null != outfile) outfile.Close();
            }
            if (!ret)
            {
                if (isThrow)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_FILE_WITHOUT_PERMISSION);
                }
            }
            return ret;
        }

        // 字符串是否包含特定字符的目的：区分老版本生成的时间串 2015-04-14
        public static string FormartDerGeneralizedTime(DerGeneralizedTime gTime)
        {
            string timeStr = gTime.TimeString;
            char[] chars = new char[] { '-', ':', ' ' };
            if (-1 == timeStr.IndexOfAny(chars))
            {
                var datetime = gTime.ToDateTime();
                timeStr = datetime.ToLocalTime().ToString(DataTimeFormart);
            }
            return timeStr;
        }

        public readonly static string TG_QR_CODE = "_QRCode";

        // SM2签名值：r||s 原始拼接或 DER 编码的 SEQUENCE { r, s }
        public class ECCSignautre : Asn1Encodable
        {
            private DerInteger r;
            private DerInteger s;

            public ECCSignautre(string signDataB64)
            {
                byte[] signData = Convert.FromBase64String(signDataB64);
                int keyLen = SM2.SM2_KEY_LEN;
                if (keyLen * 2 == signData.Length)
                {
                    byte[] rBytes = new byte[keyLen];
                    byte[] sBytes = new byte[keyLen];
                    Array.Copy(signData, 0, rBytes, 0, keyLen);
                    Array.Copy(signData, keyLen, sBytes, 0, keyLen);
                    string rHex = BitConverter.ToString(rBytes, 0).Replace("-", String.Empty).ToUpper();
                    string sHex = BitConverter.ToString(sBytes, 0).Replace("-", String.Empty).ToUpper();
                    int radix = SM2.SM2_INT_RADIX;
                    BigInteger rValue = new BigInteger(rHex, radix);
                    BigInteger sValue = new BigInteger(sHex, radix);
                    r = new DerInteger(rValue);
                    s = new DerInteger(sValue);
                    return;
                }
                Asn1InputStream aIn = new Asn1InputStream(signData);
                Asn1Sequence sequence = (Asn1Sequence)aIn.ReadObject();
                r = (DerInteger)sequence[0];
                s = (DerInteger)sequence[1];
            }

            public override Asn1Object ToAsn1Object()
            {
                return new DerSequence(r, s);
            }
        }
    }
}
