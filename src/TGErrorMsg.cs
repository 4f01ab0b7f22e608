/*
 * Defines the numbered ErrorMsgData values used across CaltaLio and converts them to and from
 * exceptions. ThrowErrMsg records the error in LastError and throws a plain Exception whose
 * message carries a fixed header, the code and the text, separated by "||". GetErrorMsg logs a
 * caught exception and parses that message back into an ErrorMsgData. It maps the iTextSharp
 * wrong-password message to TG_PDF_NEED_PASSWORD and otherwise yields TG_UNKONW_EXCEPTION.
 * LastError is one shared static slot, overwritten by each throw and each lookup.
 */
using System;
namespace CaltaLio
{
    //TG工具返回参数类
    internal class TGErrorMsg
    {
        /// <summary>
        /// 抛出错误信息
        /// </summary>
        /// <param name="errMsg"></param>
        public static void ThrowErrMsg(ErrorMsgData errMsg)
        {
            // Example: TG_INVALID_VALUE becomes "CaltaLio.ErrorMsgData:||10001||参数值无效", the exact
            // shape GetErrorMsg splits apart.
            string str = errMsgHead + strSplit + errMsg.errorCode + strSplit + errMsg.errorMsg;
            // Setting LastError before throwing lets callers read the error even when the
            // exception is caught without calling GetErrorMsg.
            TGErrorMsg.LastError = errMsg;
            throw new Exception(str);
        }
        public static ErrorMsgData GetErrorMsg(Exception ex)
        {
            // Reset first, so an exception that is not recognized below, or whose parsing throws,
            // reports code 33001 rather than a stale earlier error.
            TGErrorMsg.LastError = TG_UNKONW_EXCEPTION;
            try
            {
                tgLog.logWrite(ex);
                string exMsg = ex.Message;
                // IndexOf must return 0, so the header has to start the message; a message that
                // contains it only further along is treated as unknown.
                if (exMsg.IndexOf(errMsgHead) == 0)
                {
                    // Split treats each '|' as a separate delimiter, and RemoveEmptyEntries drops
                    // the empty piece between the pair. The example message therefore yields the
                    // header, "10001" and "参数值无效" at indexes 0, 1 and 2.
                    string[] arr = exMsg.Split(TGErrorMsg.strSplit.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    if (arr.Length >= 3)
                    {
                        // A non-numeric code makes Convert.ToInt32 throw; the catch below logs it
                        // and the 33001 fallback stays in place.
                        TGErrorMsg.LastError = new ErrorMsgData(Convert.ToInt32(arr[1]), arr[2]);
                    }
                }
                else if (ex.Message.CompareTo(iTextSharp.text.error_messages.MessageLocalization.GetComposedMessage("bad.user.password")) == 0)
                {
                    // Recognized only when the message exactly equals iTextSharp's composed text
                    // for the bad.user.password key.
                    TGErrorMsg.LastError = TG_PDF_NEED_PASSWORD;
                }
            }
            catch (Exception ext)
            {
                tgLog.logWrite(ext);
            }
            return TGErrorMsg.LastError;
        }
        /// <summary>
        /// 是否为磁盘空间不足引起的异常（ERROR_HANDLE_DISK_FULL、ERROR_DISK_FULL）
        /// </summary>
        public static bool IsDiskFullException(Exception ex)
        {
            // Masking with 0xFFFF keeps the Win32 error code held in the low 16 bits of the
            // HRESULT; for example 0x80070070 masks to 0x70, which is 112.
            int hrCode = System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF;
            // Both conditions are required: an exception that is not an IOException returns false
            // even when its low bits are 39 or 112.
            return ex is System.IO.IOException && (39 == hrCode || 112 == hrCode);
        }
        /// <summary>
        /// 校验返回标志Key
        /// </summary>
        static readonly string errMsgHead = "CaltaLio.ErrorMsgData:";
        /// <summary>
        /// Used both to build the thrown message and, as a character array, to split it, so the two
        /// sides always share this value.
        /// </summary>
        static readonly string strSplit = "||";
        /// <summary>
        /// 返回参数 错误码 字符串Key
        /// </summary>
        public static string KEY_ERROR_CODE = "errorCode";
        /// <summary>
        /// 返回参数 错误信息 字符串Key
        /// </summary>
        public static string KEY_ERROR_MSG = "errorMsg";

        #region 相关错误码定义

        /// <summary>
        /// 定义成功码 
        /// </summary>
        public static readonly ErrorMsgData TG_OK = new ErrorMsgData(0, "成功");

        /// <summary>
        /// 最后一次的异常记录（在TG_OK之后初始化）
        /// </summary>
        public static ErrorMsgData LastError = TG_OK;

        /// <summary>
        /// 参数值无效
        /// </summary>
        public static readonly ErrorMsgData TG_INVALID_VALUE = new ErrorMsgData(10001, "参数值无效");

        /// <summary>
        /// 接口未初始化或初始化失败
        /// </summary>
        public static readonly ErrorMsgData TG_INTERFACENOTINIT = new ErrorMsgData(10004, "接口未初始化或初始化失败");

        /// <summary>
        /// 接口参数为空
        /// </summary>
        public static readonly ErrorMsgData TG_PARAM_IS_EMPTY = new ErrorMsgData(10005, "接口参数为空");

        /// <summary>
        /// 用户取消操作
        /// </summary>
        public static readonly ErrorMsgData TG_USER_CANCELED = new ErrorMsgData(10007, "用户取消操作");

        /// <summary>
        /// 接口功能未实现
        /// </summary>
        public static readonly ErrorMsgData TG_UNFULFILLED_FUNC = new ErrorMsgData(10013, "接口功能未实现");

        /// <summary>
        /// 文件不存在
        /// </summary>
        public static readonly ErrorMsgData TG_FILE_ISNOT_EXISTS = new ErrorMsgData(10043, "文件不存在");

        /// <summary>
        /// 文件无读写权限或被占用
        /// </summary>
        public static readonly ErrorMsgData TG_FILE_WITHOUT_PERMISSION = new ErrorMsgData(10052, "文件无读写权限或被占用");

        /// <summary>
        /// Codes in the 10xxx range sit beside the 33xxx range below, and the numbering has gaps,
        /// so look codes up by value rather than by position.
        /// </summary>
        public static readonly ErrorMsgData TG_SIGN_POS_OUTOFPAGE = new ErrorMsgData(10071, "签章坐标错误,超出页面范围");

        public static readonly ErrorMsgData TG_USER_FORGET_PW = new ErrorMsgData(10083, "忘记密码");

        /// <summary>
        /// GetErrorMsg returns this whenever an exception cannot be matched to a code.
        /// </summary>
        public static readonly ErrorMsgData TG_UNKONW_EXCEPTION = new ErrorMsgData(33001, "CaltaLio异常,请尝试重启程序后重试");

        public static readonly ErrorMsgData TG_LOAD_PDF_ERROR = new ErrorMsgData(33002, "加载PDF文档失败");

        public static readonly ErrorMsgData TG_HAVE_NO_SIGNATURE = new ErrorMsgData(33003, "文件未签章");

        public static readonly ErrorMsgData TG_CANNO_FIND_SIGNATURE = new ErrorMsgData(33004, "未找到指定签章或签章已损坏");

        public static readonly ErrorMsgData TG_HAVE_NO_CONTACTINFO = new ErrorMsgData(33005, "签章中不含有附加信息");

        public static readonly ErrorMsgData TG_CONTACTINFO_NOT_SUPPORT = new ErrorMsgData(33006, "签章附加信息格式不支持");

        public static readonly ErrorMsgData TG_READ_SEAL_ERR = new ErrorMsgData(33007, "读取印章数据失败");

        public static readonly ErrorMsgData TG_READ_WATERMARK_ERR = new ErrorMsgData(33008, "读取水印数据失败");

        public static readonly ErrorMsgData TG_GM_SES_SIGNATURE_VERIFY = new ErrorMsgData(33009, "国密格式签名信息解析异常");
        
        public static readonly ErrorMsgData TG_PDF_XREFID_CANNOT_FIND = new ErrorMsgData(33010, "找不到指定PDF对象");


        public static readonly ErrorMsgData TG_PDF_LOAD_TOO_MANY = new ErrorMsgData(33011, "PDF文档加载过多");


        public static readonly ErrorMsgData TG_SIGN_CERT_ERR = new ErrorMsgData(33012, "签名证书格式错误或不支持的证书");


        public static readonly ErrorMsgData TG_SIGN_SEAL_PIC_ERR = new ErrorMsgData(33013, "印章图片错误");

        public static readonly ErrorMsgData TG_SIGN_PAGEINF_ERR = new ErrorMsgData(33014, "签章页码信息错误");

        public static readonly ErrorMsgData TG_SIGN_AREA_ERR = new ErrorMsgData(33015, "签章区域错误");

        public static readonly ErrorMsgData TG_NOT_ENOUGH_SPACE = new ErrorMsgData(33016, "数据长度不足");

        public static readonly ErrorMsgData TG_GET_SIGNED_FILE_FAILED = new ErrorMsgData(33017, "获取已签章文件失败");

        public static readonly ErrorMsgData TG_COMPLETE_SIGN_STEPS = new ErrorMsgData(33018, "请先完成现有签章步骤或重新开始");

        public static readonly ErrorMsgData TG_SIGN_PARAM_IS_NOT_SET = new ErrorMsgData(33019, "请先设置签章参数");

        public static readonly ErrorMsgData TG_NOT_GET_FILE_HASH = new ErrorMsgData(33020, "请先获取文件摘要");

        public static readonly ErrorMsgData TG_SIGN_IS_FINISH = new ErrorMsgData(33021, "已完成签章,无法重复添加签章结果");

        public static readonly ErrorMsgData TG_IS_NOT_SIGN_SUCCESS = new ErrorMsgData(33022, "未成功签章,无法获取签章后文件");


        public static readonly ErrorMsgData TG_CAN_NOT_FIND_KEYWORD = new ErrorMsgData(33023, "未找到关键字");


        public static readonly ErrorMsgData TG_IS_NOT_LAST_SIGNATURE = new ErrorMsgData(33024, "不是最后一个签章");

        public static readonly ErrorMsgData TG_SIGNATURE_VERIFY_FAILED = new ErrorMsgData(33025, "签章验证失败,文档已修改");

        public static readonly ErrorMsgData TG_SIGNCERT_ISNOT_EXIST = new ErrorMsgData(33026, "签名证书不存在或PIN码验证失败");

        public static readonly ErrorMsgData TG_DELETE_SIGNATURE_ERR = new ErrorMsgData(33027, "删除签章失败,无法解析PDF签章信息");

        public static readonly ErrorMsgData TG_CAN_NOT_FIND_OES_DLL = new ErrorMsgData(33028, "无法找到OES插件");

        public static readonly ErrorMsgData TG_NOT_SUPPORT_FILE_TYPE = new ErrorMsgData(33029, "不支持的文件类型");

        public static readonly ErrorMsgData TG_CONVERT_OT_PDF_FAILED = new ErrorMsgData(33030, "文档转换为PDF失败");

        public static readonly ErrorMsgData TG_CANNOT_FIND_CONVPDF_PLUGIN = new ErrorMsgData(33031, "未检测到PDF转换插件");

        public static readonly ErrorMsgData TG_PIC_CONVERT_FAILED = new ErrorMsgData(33032, "图片转换失败");


        public static readonly ErrorMsgData TG_SIGNATURE_IS_DELETED = new ErrorMsgData(33033, "文件签章已删除");

        /// <summary>
        /// GetErrorMsg also produces this for iTextSharp's wrong-password exception, not only
        /// ThrowErrMsg.
        /// </summary>
        public static readonly ErrorMsgData TG_PDF_NEED_PASSWORD = new ErrorMsgData(33034, "需要输入正确的PDF密码");

        /// <summary>
        /// Codes jump from 33034 to 33043 at this point, so 33035 to 33042 are not defined by this
        /// class.
        /// </summary>
        public static readonly ErrorMsgData TG_NOT_FIND_BOOKMARK = new ErrorMsgData(33043, "未获取到书签");

        public static readonly ErrorMsgData TG_ADD_BOOKMARK_FAILD = new ErrorMsgData(33044, "添加书签失败");

        public static readonly ErrorMsgData TG_DELETE_BOOKMARK_FAILD = new ErrorMsgData(33045, "删除书签失败");

        /// <summary>
        /// 印章大小异常
        /// </summary>
        public static readonly ErrorMsgData TG_ZJST_7109 = new ErrorMsgData(7109, "印章大小异常");

        #endregion
    }
}
