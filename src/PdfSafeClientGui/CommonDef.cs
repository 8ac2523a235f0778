/*
 * Holds the fixed update and feedback endpoints and names used by the GUI.
 */
using FileOptions;

namespace PdfSafeClientGui
{
    class CommonDef
    {

        public CommonDef() {
        }

        public static string UpdateUrlDir = "https://download.pdftool.example/files/";
        public static string UpdateHttpUrlDir = "http://download.pdftool.example/files/";
        public static string FeedbackUrl = @"https://feedback.pdftool.example/ReceiveFeedbackServer";

        /// <summary>
        /// Static field initializers run in textual order, so UpdateUrlDir and UpdateHttpUrlDir
        /// must stay declared above these URLs, which combine them with the same file name.
        /// </summary>
        public static string UpdateConfigFileUrl = UpdateUrlDir + @"PDF签名加密工具.update.xml.txt";
        public static string UpdateConfigFileHttpUrl = UpdateHttpUrlDir + @"PDF签名加密工具.update.xml.txt";

        public static string RawInstallFilename = @"PDF签名加密工具.exe";

        /// <summary>
        /// 更新版本文件中XML节点
        /// </summary>
        public static string Xml_Cfg_File_Ver_Desp = "desp-cn";
    }
}
