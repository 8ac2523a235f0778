/*
 * Configures log4net from the application config and, when the ServerUrl setting is non-empty,
 * points the feedback, update-file, installer and time-stamp addresses at that one server before
 * WPF startup continues.
 */
using System.Configuration;
using System.IO;
using System.Windows;

namespace PdfSafeClientGui
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // 按 App.config 中的 log4net 节配置日志，日志写到 RunLog\PdfSafeClientGui.log
            log4net.Config.XmlConfigurator.Configure();
            // ServerUrl 不为空时，反馈、更新文件、安装程序与时间戳都改用该服务器
            string serverUrl = ConfigurationManager.AppSettings["ServerUrl"];
            if (!string.IsNullOrEmpty(serverUrl))
            {
                // ServerUrl is joined by plain concatenation, so it must end with a slash.
                CommonDef.FeedbackUrl = serverUrl + "ReceiveFeedbackServer";
                CommonDef.UpdateUrlDir = CommonDef.UpdateHttpUrlDir = serverUrl + "files/";
                CommonDef.UpdateConfigFileUrl = CommonDef.UpdateConfigFileHttpUrl = CommonDef.UpdateUrlDir + Path.GetFileName(CommonDef.UpdateConfigFileUrl);
                NSPdfSignCom.PdfSignCom.TsaUrl = serverUrl + "tsa";
            }
            base.OnStartup(e);
        }
    }
}
