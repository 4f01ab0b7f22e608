/*
 * Static helpers shared by signing and verification. They produce unique temp-file names and
 * shared-mode file streams, copy files and check write access with bounded retries, and look up
 * digest and algorithm names in iTextSharp. They also detect UTF-8, convert it to the system code
 * page and format ASN.1 times. ECCSignautre turns an SM2 signature, given either as raw r||s bytes
 * or as DER, into a DER SEQUENCE of two INTEGERs. The copy and permission helpers share one retry
 * policy: only sharing, lock and user-mapped-file errors are retried, disk-full errors are always
 * rethrown, and everything else fails at once.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using System.Net.NetworkInformation;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using Org.BouncyCastle.Asn1;

namespace CaltaLio
{
    /// <summary>
    /// 工具类
    /// </summary>
    class TGUtils
    {
        //c# return临时目录
        public static string TempPath = Path.GetTempPath();
        //二维码后缀
        public static readonly string TG_QR_CODE = "_QRCode";
        //dll运行目录
        public static string DllPath = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);

        //时间格式化
        public static string DataTimeFormart = "yyyy-MM-dd HH:mm:ss";
        //临时文件计数
        private static Int32 m_TmpFileCount = 0;

        /// <summary>
        /// Normalizes an SM2 signature value into the ASN.1 form SEQUENCE { r INTEGER, s INTEGER },
        /// whatever encoding it arrived in.
        /// </summary>
        public class ECCSignautre : Asn1Encodable
        {
            public ECCSignautre(string signDataB64)
            {
                byte[] signDataBytes = Convert.FromBase64String(signDataB64);

                int keyLen = Org.BouncyCastle.Crypto.SM2.SM2_KEY_LEN;
                // An input of exactly twice SM2_KEY_LEN bytes is taken as r and s concatenated,
                // each keyLen bytes. Any other length is parsed as an already DER-encoded
                // sequence.
                if (keyLen * 2 == signDataBytes.Length)
                {
                    byte[] rBytes = new byte[keyLen];
                    byte[] sBytes = new byte[keyLen];

                    System.Array.Copy(signDataBytes, 0, rBytes, 0, keyLen);
                    System.Array.Copy(signDataBytes, keyLen, sBytes, 0, keyLen);

                    // Each half becomes an uppercase hex string with its leading zeros. It is then
                    // parsed with radix SM2_INT_RADIX, so r and s end up as non-negative integers.
                    string r = System.BitConverter.ToString(rBytes, 0).Replace("-", string.Empty).ToUpper();
                    string s = System.BitConverter.ToString(sBytes, 0).Replace("-", string.Empty).ToUpper();

                    int NUM_HEX = Org.BouncyCastle.Crypto.SM2.SM2_INT_RADIX;

                    Org.BouncyCastle.Math.BigInteger rHex = new Org.BouncyCastle.Math.BigInteger(r, NUM_HEX);
                    Org.BouncyCastle.Math.BigInteger sHex = new Org.BouncyCastle.Math.BigInteger(s, NUM_HEX);


                    this.r = new DerInteger(rHex);
                    this.s = new DerInteger(sHex);

                }
                else
                {
                    // Only the first two elements are read and cast to DerInteger. A sequence
                    // holding anything else there throws from the cast, and a non-sequence throws
                    // from the Asn1Sequence cast.
                    Asn1InputStream stream = new Asn1InputStream(signDataBytes);
                    Asn1Sequence derSignature = (Asn1Sequence)stream.ReadObject();

                    this.r = (DerInteger)derSignature[0];
                    this.s = (DerInteger)derSignature[1];
                }
            }

            /// <summary>
            /// Always emits r then s, whichever branch of the constructor filled them, so the raw
            /// and DER inputs produce identical output for the same values.
            /// </summary>
            public override Asn1Object ToAsn1Object()
            {
                DerInteger[] elems = new DerInteger[2];
                elems[0] = this.r;
                elems[1] = this.s;
                return new DerSequence(elems);
            }

            private DerInteger r;
            private DerInteger s;
        }


        /// <summary>
        /// 生成签名方法
        /// </summary>
        /// <param name="encryptionAlg"></param>
        /// <param name="digestAlg"></param>
        /// <returns></returns>
        public static string GenSignMethod(string digestAlg,string encryptionAlg)
        {
            // Looks up both names in iTextSharp's tables and joins them with "With". The verifier
            // passes the same OID string as both arguments, so one OID must resolve in both the
            // digest and the encryption tables.
            string ret = DigestAlgorithms.GetDigest(digestAlg) + "With" + EncryptionAlgorithms.GetAlgorithm(encryptionAlg);
            return ret;
        }

        /// <summary>
        /// 生成临时文件名
        /// </summary>
        /// <returns></returns>
        public static string GenTempFile()
        {
            // The static counter makes names unique within the same TickCount value. Example:
            // TickCount 12345 and counter 7 give tgpdfv5_123457.tmp under the temp directory.
            // GetTempPath already ends with a separator, so no separator is inserted.
            ++m_TmpFileCount;
            string tmpFile = TempPath + "tgpdfv5_" + Environment.TickCount + m_TmpFileCount + ".tmp";
            return tmpFile;
        }

        /// <summary>
        /// 创建文件流
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static Stream CreateFileStream(string filePath = null)
        {
            // A null or empty path means a new temp file from GenTempFile. The caller then learns
            // its name only through the stream.
            if (String.IsNullOrEmpty(filePath))
            {
                filePath = TGUtils.GenTempFile();
            }

            // 重要：必须将 FileShare (共享模式) 设置为 Read | Write | Delete。
            // 但是，注意使用 Delete 的副作用：如果其他进程也使用 Delete 共享模式打开了这个文件（几乎总是如此，因为 Explorer 也会这样做）, 其他进程就可以删除此文件。 
            // 这可能会导致某其他进程读取这个文件时出现 IOException。 
            // 因此，程序员必须捕获其他进程抛出的 IOException。 

            var fStream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);

            return fStream;
        }

        /// <summary>
        /// 文件流释放
        /// </summary>
        /// <param name="fStream"></param>
        /// <param name="isDeleteFile"></param>
        public static void FileStreamRelease(FileStream fStream, bool isDeleteFile = true)
        {
            try
            {
                if (null != fStream)
                {
                    // The name is captured before Close because the path is still needed for the
                    // delete afterwards.
                    var path = fStream.Name;
                    fStream.Close();
                    if (isDeleteFile)
                    {
                        File.Delete(path);
                    }
                    fStream = null;
                }
            }
            catch (Exception ex)
            {
                // Close and delete errors are logged and swallowed, so a failed delete leaves the
                // file behind without any signal to the caller.
                tgLog.logWrite(ex);
            }
        }

        /// <summary>
        /// 计算输入流信息摘要
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="hashAlgorithm"></param>
        /// <returns></returns>
        public static byte[] ComputeHash(Stream stream, string hashAlgorithm)
        {
            // Reads the stream from its current position using iTextSharp's digest lookup. The
            // name must be one DigestAlgorithms recognizes.
            byte[] hash = DigestAlgorithms.Digest(stream, hashAlgorithm);
            return hash;
        }

        /// <summary>
        /// 判断字节数组是否为utf8
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static bool IsUTF8(byte[] bytes)
        {
            // encodingBytesCount is 1 between characters and otherwise holds the number of
            // continuation bytes still expected plus one. An empty array and pure ASCII both
            // return true.
            int encodingBytesCount = 1;
            for (int i = 0; i < bytes.Length; i++)
            {
                byte b = bytes[i];
                if (encodingBytesCount == 1)
                {
                    if (b >= 0x80)//对于单字节符号的字节的第一位为0，后面7位为这个符号的unicode码,因此对于英语字母等都会返回false
                    {
                        //对于双字节符号: 第一个字节的前两位为1，第三位为0,而后面的字节的前两位都为1,例如“ü”这样的字母占2字节，补位后 11000011 10111100
                        //对于3字节符号:第一个字节前三位都为1,第四位为0,后面字节前两位都为1,
                        //以此类推，对于6字节符号，第一个字节前7位都为1,第八位为0,后面字节的前两位为1

                        //下面计算一个符号实际使用的字节数
                        while (((b <<= 1) & 0x80) != 0)//让符号位左移一位并将结果与10000000进行与运算,如果为0,则这一位为1,计数加1
                        {
                            encodingBytesCount++;
                        }
                        if (encodingBytesCount == 1 || encodingBytesCount > 6)//判断编码是否符合UTF-8编码规则
                        {
                            return false;
                        }
                    }
                }
                else
                {//多字节符号的第二个字节,特征是前两位为10
                    // Continuation bytes must match 10xxxxxx. For "ü" (C3 BC), 0xBC & 0xC0 is
                    // 0x80, so the count falls back to 1 and the sequence is accepted.
                    if ((b & 0xc0) != 0x80)//判断是否为UTF-8编码，不是则直接返回
                    {
                        return false;
                    }
                    encodingBytesCount--;
                }
            }
            // A count above 1 after the last byte means the data ended inside a multi-byte
            // character, for example a trailing lone 0xC3.
            if (encodingBytesCount > 1)//违返UTF-8编码规则
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 从UTF8转换到默认格式
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ConvertFormUTF8(byte[] bytes)
        {
            // Converts UTF-8 bytes to the machine's ANSI code page and decodes them with that same
            // code page. Characters the code page lacks become its replacement character.
            byte[] destBytes = Encoding.Convert(Encoding.UTF8, Encoding.Default, bytes);
            string destString = Encoding.Default.GetString(destBytes);
            return destString;
        }

        /// <summary>
        /// Returns true without any check when the file does not exist. With isDelete the file is
        /// deleted instead of probed, and a successful delete counts as writable. Otherwise it
        /// opens the file read/write with ReadWrite sharing and reports CanWrite.
        /// </summary>
        public static bool CheckFileWritePower(string filePath, bool isThrow, bool isDelete = false)
        {
            bool ret = true;

            if (File.Exists(filePath))
            {
                FileStream fs = null;
                bool bRetryUseStream = false;
                try
                {
                    if (isDelete)
                    {
                        File.Delete(filePath);
                    }
                    else
                    {
                        // Set to false before opening, so an exception thrown by the constructor
                        // leaves the result false.
                        ret = false;
                        //打开选择的文件
                        fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

                        ret = fs.CanWrite;
                    }
                }
                catch (Exception ex)
                {
                    ret = false;
                    tgLog.logWrite(ex);

                    // Disk-full errors bypass the retry and reach the caller, as in every copy
                    // helper here.
                    if (TGErrorMsg.IsDiskFullException(ex))
                    {
                        throw;
                    }

                    if (false == isDelete)
                    {
                        // 共享冲突/锁定/偶发网络文件系统错误时，补做一次独占打开重试。
                        bRetryUseStream = true;
                    }
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }

                // Only the non-delete path gets the exclusive-open retry. A failed delete stays
                // false with no second attempt.
                if (bRetryUseStream)
                {
                    ret = CheckFileWritePowerByFileStream(filePath);
                }

                // With isThrow the failure becomes a TG_FILE_WITHOUT_PERMISSION error through
                // TGErrorMsg. Without it the caller only gets false.
                if (false == ret)
                {
                    if (isThrow)
                    {
                        TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_FILE_WITHOUT_PERMISSION);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 文件复制
        /// </summary>
        /// <param name="sourceFileName"></param>
        /// <param name="destFileName"></param>
        /// <param name="isThrow"></param>
        /// <returns></returns>
        public static bool FileCopy(string sourceFileName, string destFileName, bool isThrow)
        {
            bool ret = true;

            try
            {
                // The destination directory is created on demand; a bare file name has an empty
                // directory part and skips this.
                string destDir = Path.GetDirectoryName(destFileName);
                if (!String.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Overwrites an existing destination. The return inside the try means reaching the
                // code after the catch implies the first copy failed without being a disk-full
                // error.
                File.Copy(sourceFileName, destFileName, true);
                return true;
            }
            catch (Exception ex)
            {
                tgLog.logWrite(ex);

                if (TGErrorMsg.IsDiskFullException(ex))
                {
                    throw;
                }

                ret = false;
            }

            if (ret)
            {
                return ret;
            }

            // 共享冲突/句柄未释放等偶发场景的重试策略。
            ret = FileCopyByRetry(sourceFileName, destFileName);
            if (ret)
            {
                return ret;
            }

            ret = FileCopyByStream(sourceFileName, destFileName);

            if (false == ret)
            {
                if (isThrow)
                {
                    TGErrorMsg.ThrowErrMsg(TGErrorMsg.TG_FILE_WITHOUT_PERMISSION);
                }
            }
            return ret;
        }

        private static bool FileCopyByRetry(string sourceFileName, string destFileName)
        {
            bool copySuccess = false;
            // Up to TG_FILE_COPY_MAX_ATTEMPTS tries. The pause grows as 200, 400, 600 and 800 ms,
            // with none after the last try, so the longest total wait is 2000 ms.
            for (int retryCount = 0; retryCount < TG_FILE_COPY_MAX_ATTEMPTS; retryCount++)
            {
                try
                {
                    File.Copy(sourceFileName, destFileName, true);
                    copySuccess = true;
                }
                catch (Exception ex)
                {
                    tgLog.logWrite(ex);

                    if (TGErrorMsg.IsDiskFullException(ex))
                    {
                        throw;
                    }

                    // A non-retryable error, such as a missing source or denied access, ends the
                    // loop on the first failure instead of sleeping.
                    if (false == IsRetryableFileException(ex) || retryCount + 1 >= TG_FILE_COPY_MAX_ATTEMPTS)
                    {
                        break;
                    }

                    Thread.Sleep(TG_FILE_COPY_RETRY_INTERVAL * (retryCount + 1));
                }

                if (copySuccess)
                {
                    break;
                }
            }

            return copySuccess;
        }

        private static bool FileCopyByStream(string sourceFileName, string destFileName)
        {
            bool copySuccess = false;
            FileStream readStream = null;
            FileStream writeStream = null;

            for (int retryCount = 0; retryCount < TG_FILE_COPY_MAX_ATTEMPTS; retryCount++)
            {
                try
                {
                    // The source shares Read, Write and Delete, so it can still be opened while
                    // another process holds it for writing or deletion. That case can make the
                    // plain File.Copy calls fail.
                    readStream = new FileStream(
                        sourceFileName,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);

                    // The destination is created exclusively and truncated on each attempt, so a
                    // partial copy from a failed attempt is overwritten on the next.
                    writeStream = new FileStream(
                        destFileName,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None);

                    int bufferSize = 1024;
                    byte[] buffer = new byte[bufferSize];
                    int offset = 0;
                    int readLength = 0;

                    do
                    {
                        // offset stays 0, so every chunk is read into and written from the start
                        // of the 1 KB buffer. The loop ends when Read returns 0 at end of file.
                        readLength = bufferSize;
                        readLength = readStream.Read(buffer, offset, readLength);
                        if (0 < readLength)
                        {
                            writeStream.Write(buffer, offset, readLength);
                        }
                    } while (0 < readLength);

                    writeStream.Flush();
                    copySuccess = true;
                    break;
                }
                catch (Exception ex)
                {
                    tgLog.logWrite(ex);

                    if (TGErrorMsg.IsDiskFullException(ex))
                    {
                        throw;
                    }

                    if (false == IsRetryableFileException(ex) || retryCount + 1 >= TG_FILE_COPY_MAX_ATTEMPTS)
                    {
                        break;
                    }

                    Thread.Sleep(TG_FILE_COPY_RETRY_INTERVAL * (retryCount + 1));
                }
                finally
                {
                    // Both streams are closed after every attempt, successful or not, so no handle
                    // from an earlier try stays open to cause the next sharing violation.
                    if (readStream != null)
                    {
                        readStream.Close();
                        readStream = null;
                    }
                    if (writeStream != null)
                    {
                        writeStream.Close();
                        writeStream = null;
                    }
                }
            }

            return copySuccess;
        }

        private static bool CheckFileWritePowerByFileStream(string filePath)
        {
            bool canWrite = false;
            FileStream stream = null;
            for (int retryCount = 0; retryCount < TG_FILE_COPY_MAX_ATTEMPTS; retryCount++)
            {
                try
                {
                    // FileShare.None makes this open fail while any other handle is open. Success
                    // shows that nothing else currently holds the file.
                    stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    canWrite = stream.CanWrite;
                    break;
                }
                catch (Exception ex)
                {
                    tgLog.logWrite(ex);
                    if (false == IsRetryableFileException(ex) || retryCount + 1 >= TG_FILE_COPY_MAX_ATTEMPTS)
                    {
                        break;
                    }

                    Thread.Sleep(TG_FILE_COPY_RETRY_INTERVAL * (retryCount + 1));
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                        stream = null;
                    }
                }
            }

            return canWrite;
        }

        private static bool IsRetryableFileException(Exception ex)
        {
            // The low 16 bits of the HRESULT carry the Win32 error code for I/O failures. Example:
            // a sharing violation's HRESULT 0x80070020 masks to 0x20, which is 32 and equals
            // ERROR_SHARING_VIOLATION.
            int hrCode = Marshal.GetHRForException(ex) & 0xFFFF;
            return (ERROR_SHARING_VIOLATION == hrCode
                || ERROR_LOCK_VIOLATION == hrCode
                || ERROR_USER_MAPPED_FILE == hrCode);
        }

        /// <summary>
        /// One policy for FileCopyByRetry, FileCopyByStream and CheckFileWritePowerByFileStream:
        /// the attempt count, and a base pause in milliseconds multiplied by the attempt number.
        /// </summary>
        private const int TG_FILE_COPY_MAX_ATTEMPTS = 5;
        private const int TG_FILE_COPY_RETRY_INTERVAL = 200;
        /// <summary>
        /// Standard Win32 error codes compared against the masked HRESULT in
        /// IsRetryableFileException.
        /// </summary>
        private const int ERROR_SHARING_VIOLATION = 32;
        private const int ERROR_LOCK_VIOLATION = 33;
        private const int ERROR_USER_MAPPED_FILE = 1224;

        /// <summary>
        /// 格式化Generalized Time
        /// </summary>
        /// <param name="gTime"></param>
        /// <returns></returns>
        public static string FormartDerGeneralizedTime(DerGeneralizedTime gTime)
        {
            string timeStr = gTime.TimeString;
            char[] tsFilterChars = { '-', ':', ' ' };
            // Only a time string with none of '-', ':' or ' ' is treated as compact and
            // reformatted to local time as yyyy-MM-dd HH:mm:ss. A string that already contains
            // separators is returned unchanged, with no time-zone conversion.
            if (-1 == timeStr.IndexOfAny(tsFilterChars))
            {
                DateTime dt = gTime.ToDateTime();
                timeStr = dt.ToLocalTime().ToString(TGUtils.DataTimeFormart);
            }
            return timeStr;
        }
    }
}
