/*
 * Appends timestamped lines to a daily log file in TGUtils.TempPath when the IsWriteLog setting is
 * nonzero. Once the file passes 10 MiB it is rolled over, and the oldest CaltaLio_*.log files are
 * pruned to keep three. A failure while logging is written to TGException.log instead, and a
 * failure there is swallowed, so neither overload throws to its caller.
 */
using System;
using System.IO;
namespace CaltaLio
{
    //TG签章工具日志类
    internal class tgLog
    {
        private const int maxFileCount = 3;
        /// <summary>
        /// 10485760 bytes is 10 × 1024 × 1024, i.e. 10 MiB; the size checks use a strict
        /// greater-than.
        /// </summary>
        private const int maxFileSize = 10485760;

        /// <summary>
        /// 将日志写入临时目录下的CaltaLio日志文件
        /// </summary>
        /// <param name="logs"></param>
        public static void logWrite(params string[] logs)
        {
            try
            {
                if (TGConfig.IsWriteLog != 0)
                {
                    string lastLogFile = TGUtils.TempPath + "\\CaltaLio_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
                    if (File.Exists(lastLogFile))
                    {
                        FileInfo fileInfo = new FileInfo(lastLogFile);
                        if (fileInfo.Length > maxFileSize)
                        {
                            string bakFile = TGUtils.TempPath +
                                "\\CaltaLio_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log";
                            // After the move the daily name is free again, so the FileMode.Append
                            // open below creates a fresh file under it.
                            fileInfo.MoveTo(bakFile);
                            string delFileNameFilter = "CaltaLio_*.log";
                            DirectoryInfo dirInfo = new DirectoryInfo(TGUtils.TempPath);
                            FileInfo[] logFileList = dirInfo.GetFiles(delFileNameFilter);
                            // The count includes the just-renamed file. For example, five matching
                            // files give 2, and the first two entries in the order GetFiles
                            // returned them are deleted, leaving three. A result of zero or less
                            // deletes nothing.
                            int delFileCount = logFileList.Length - maxFileCount;
                            for (int i = 0; i < delFileCount; i++)
                            {
                                File.Delete(TGUtils.TempPath + "\\" + logFileList[i].Name);
                            }
                        }
                    }
                    FileStream fs = new FileStream(lastLogFile, FileMode.Append);
                    StreamWriter sw = new StreamWriter(fs);
                    try
                    {
                        sw.Write(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss "));
                        foreach (string str in logs)
                        {
                            sw.Write(str);
                        }
                        sw.Write("\r\n");
                        sw.Flush();
                    }
                    finally
                    {
                        sw.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    string lastLogFile = TGUtils.TempPath + "\\TGException.log";
                    if (File.Exists(lastLogFile))
                    {
                        FileInfo fileInfo = new FileInfo(lastLogFile);
                        if (fileInfo.Length > maxFileSize)
                        {
                            // This fallback file is deleted rather than rotated, so its earlier
                            // content is lost once it passes 10 MiB.
                            File.Delete(lastLogFile);
                        }
                    }
                    File.AppendAllText(lastLogFile, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "ex.Message:" + ex.Message + "\r\nex.StackTrace:" + ex.StackTrace + "\r\n");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 写异常对象日志
        /// </summary>
        /// <param name="ex"></param>
        public static void logWrite(Exception ex)
        {
            if (ex != null)
            {
                // The four pieces are written back to back after one timestamp, so message and
                // stack trace form a single entry, with the stack trace starting on its own line.
                logWrite(new string[] { "ex.Message:", ex.Message, "\r\nex.StackTrace:", ex.StackTrace });
            }
        }
    }
}
