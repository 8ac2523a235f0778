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
            base.OnStartup(e);
        }
    }
}
