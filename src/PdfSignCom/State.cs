/*
 * Holds the task states and error texts shown to the user, which PdfSignCom also uses as its state
 * messages, and maps an exception to one of them.
 */
using System;
using System.IO;

namespace NSPdfSignCom
{
    /// <summary>
    /// 任务状态的显示文字。
    /// </summary>
    public class State
    {
        public static string STR_WAITING = "等待处理";
        public static string STR_PROCESSING = "正在处理…";
        public static string STR_SUCCEED = "成功";
        public static string STR_ERR_UNKNOWN = "未知错误";
        public static string STR_ERR_UNKNOWN_CONTACT = "未知错误，请联系技术支持";
        public static string STR_ERR_UNCONNTSA = "无法连接时间戳服务器";
        public static string STR_ERR_OUTPUTOPENED = "输出文件被其他程序打开，无法写入";
        public static string STR_ERR_ENCRYPTED_EDITCOPY = "文件已加密，不允许编辑";

        /// <summary>
        /// 文件被占用（IOException）时给出 STR_ERR_OUTPUTOPENED，其他异常给出带原因的错误文字。
        /// </summary>
        public static string ExceptionToStateMsg(Exception ex)
        {
            // Any IOException, a missing file included, maps to the output-file message.
            if (ex is IOException)
            {
                return STR_ERR_OUTPUTOPENED;
            }
            return "处理失败：" + ex.Message;
        }
    }
}
