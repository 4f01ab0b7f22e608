/*
 * Declares the COM-visible contract for a PDF signing component, plus an enumeration of signing
 * modes. Many members take a file path and open password on every call. LoadPDF also opens a file
 * by path and password and returns an int, while the members from SetSignatureInfo through
 * ClosePDFFile take an int pdfKey instead of a path. CreatePDFUpdate and CreatePDFFinish take no
 * file or key, so they rely on state that the implementing object keeps after CreatePDFInit.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using System.Runtime.InteropServices;

namespace CaltaLio
{
    /// <summary>
    /// Without explicit values, the members number 0 to 4 in declaration order, so inserting or
    /// reordering members changes their underlying integer values.
    /// </summary>
    public enum SignTypeEnum
    {
        /// <summary>
        /// Because this member is 0, it is the value of default(SignTypeEnum) and of any
        /// uninitialized field of this type.
        /// </summary>
        _unknown_signtype,
        _single_page,
        _multi_page,
        _qifeng_page,
        _keyword_page,
    };

    /// <summary>
    /// The fixed Guid identifies the interface to COM clients, and each member's DispId lets
    /// late-bound callers invoke it by number. Changing either one breaks clients built against the
    /// current values.
    /// </summary>
    [Guid("8FAECF1A-DB3E-421E-AF4E-DDC8443F7CCA")]
    public interface PDFSignInterface
    {
        /// <summary>
        /// 获取签名域信息(0-签名域信息，json格式；1-操作失败)
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="password">打开文件密码，如没有设置密码，此参数传null或者“”</param>
        /// <param name="xrefId">获取指定的交叉引用表ID下的签名域信息，传入0表示获取全部交叉引用表的签名域信息</param>
        /// <param name="iOnline">未预留扩展字段，传入0</param>
        /// <param name="fileType">未预留扩展字段，传入0</param>
        [DispId(1)]
        string GetPDFSignInfo(string filePath,string password,int xrefId,int iOnline,int fileType);

        /// <summary>
        /// 获取交叉引用表类型(0-普通类型；1-签名类型；-1-操作失败)
        /// </summary>
        [DispId(2)]
        int GetPDFXrefIdType(string filePath, string password, int xrefId);

        /// <summary>
        /// Opens by path and password and returns an int, which matches the type of the pdfKey
        /// parameter taken by the keyed members below.
        /// </summary>
        [DispId(3)]
        int LoadPDF(string filePath, string password);

        /// <summary>
        /// Takes a key rather than a path, so the document must already be identified, as with the
        /// other pdfKey members.
        /// </summary>
        [DispId(4)]
        int SetSignatureInfo(int pdfKey, string signatureInfo);

        /// <summary>
        /// 返回字符串格式的签名原文HASH值(Base64格式)
        ///  "1.2.840.113549.2.5":MD5
        ///  "1.3.14.3.2.26":Sha-1
        ///  "2.16.840.1.101.3.4.2.9":Sha-224
        ///  "2.16.840.1.101.3.4.2.1":Sha-256
        ///  "2.16.840.1.101.3.4.2.2":Sha-384
        ///  "2.16.840.1.101.3.4.2.3":Sha-512
        /// </summary>
        [DispId(5)]
        string GetFileContentHash(int pdfKey, string hashOid);

        /// <summary>
        /// Receives the signature as a Base64 string, the same encoding GetFileContentHash uses for
        /// the hash it returns.
        /// </summary>
        [DispId(6)]
        int AddSignData(int pdfKey, string signDataB64);

        /// <summary>
        /// This is the only keyed member that also takes a destination path, so the output location
        /// is chosen at save time rather than at load.
        /// </summary>
        [DispId(7)]
        int SavePDFFile(int pdfKey, string filePath);

        /// <summary>
        /// Takes only the key, so releasing a keyed document is a separate call from saving it.
        /// </summary>
        [DispId(8)]
        int ClosePDFFile(int pdfKey);

        /// <summary>
        /// Takes neither a file nor a key, so these timestamp settings belong to the implementing
        /// object rather than to one document. isForce is an int flag, like ignoreCase and
        /// isOverContent.
        /// </summary>
        [DispId(9)]
        int SetTimeStamp(string tsaUrl, string username, string password, string digestAlgorithm, int isForce);

        /// <summary>
        /// 搜索关键字
        /// </summary>
        [DispId(10)]
        string SearchKeyword(string filePath, string password, string keyWord, int ignoreCase);
        /// <summary>
        /// 删除指定交叉引用表下的所有的签名和印章
        /// 1、“delLevel”参数传入0，表示删除指定交叉引用表下的签名和印章，同时将对印章进行归位；
        /// 1、“delLevel”参数传入1，表示删除指定交叉引用表下的签名和印章，进行归位如果在规定时间内（系统配置项——“RemoveSignDays”）进行的，如果不是在规定时间内操作则进行替换文档；
        /// 2、“delLevel”参数传入2，表示删除指定交叉引用表下的签名和印章，同时进行替换文档；
        /// 2、“delLevel”参数传入3，表示删除所有的交叉引用表下的签名和印章，进行归位如果在规定时间内（系统配置项——“RemoveSignDays”）进行的，如果不是在规定时间内操作则进行替换文档；
        /// 2、“delLevel”参数传入4，表示删除所有的交叉引用表下的签名和印章，同时进行替换文档；
        /// </summary>
        [DispId(11)]
        int DeleteSignature(string filePath, string password, int xrefId, string despFilePath, int delLevel);
        /// <summary>
        /// 转换成PDF文件，nType="0"，word -> pdf
        /// </summary>
        [DispId(12)]
        int ConvertToPDF(string srcFilePath, string pdfFilePath, int nType, string password);
        /// <summary>
        /// 添加水印
        /// </summary>
        [DispId(13)]
        int AddWaterMark(string filePath, string password, string outFile, string wmInfo, string pages, string posX, string posY, int isOverContent);

        /// <summary>
        /// 创建PDF文件
        /// </summary>
        [DispId(14)]
        int CreatePDFInit(string filePath, float pageWidth, float pageHeight);

        /// <summary>
        /// Carries only pageInfo, so it must follow CreatePDFInit on the same object to have a
        /// target file and page size.
        /// </summary>
        [DispId(15)]
        int CreatePDFUpdate(string pageInfo);

        /// <summary>
        /// Takes no arguments, so it completes whatever file CreatePDFInit started on this object.
        /// </summary>
        [DispId(16)]
        int CreatePDFFinish();
        /// <summary>
        /// 获取PDF文件最后一个签名。返回PDF SESSION的HEX值。
        /// 1、将最后一个交叉引用表下的签名数据HEX读出
        /// </summary>
        [DispId(17)]
        string GetPDFLastSignature(string filePath, string password);

        /// <summary>
        /// 获取错误码
        /// </summary>
        [DispId(18)]
        int TG_GetLastError();

        /// <summary>
        /// 修改PDF打开密码。
        /// sourcepath: 原PDF文件路径
        ///   sourcepsw: 原PDF文件打开密码    
        ///   desppath: 要修改生成新PDF的文件路径（将会覆盖已存在文件）  
        /// despsw: 新的打开文件密码     
        /// despownerpsw: 新的管理员密码     
        /// permissions: 权限控制    认证类型        
        /// </summary>
        [DispId(19)]
        int ChangePdfPassword(string sourcepath, string sourcepsw, string desppath, string desppsw, string despownerpsw, int permissions);

        /// <summary>
        /// 格式化PDF，修复交叉索引表和优化文档结构
        /// </summary>
        [DispId(20)]
        int PdfFormart(string filePath, string password);

        /// <summary>
        /// 获取PDF书签
        /// </summary>
        [DispId(21)]
        string GetPDFBookmark(string filePath, string password);

        /// <summary>
        /// 添加PDF书签
        /// </summary>
        [DispId(22)]
        int AddPDFBookmark(string filePath, string password, string bookmark);

        /// <summary>
        /// 删除PDF书签
        /// </summary>
        [DispId(23)]
        int DeletePDFBookmark(string filePath, string password, string bookmark);
    }
}
