/*
 * Shows the running version and checks for a newer one on a background thread, enabling the update
 * button only when the update file names a higher version. A click downloads the installer on a
 * second background thread. Each worker thread stores its result in fields, then passes control
 * back to the UI thread through Dispatcher.Invoke, where CheckFinish or DownloadFinish reads those
 * fields and updates the labels. Once the installer has started, IsUpdateFinish is set and the
 * window closes.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Communication;
using FileOptions;

namespace PdfSafeClientGui
{
    /// <summary>
    /// VersionWnd.xaml 的交互逻辑：显示当前版本，检查并下载新版本
    /// </summary>
    public partial class VersionWnd : Window
    {
        /// <summary>
        /// 新版本安装程序已下载并启动，主窗口据此退出。
        /// </summary>
        public bool IsUpdateFinish = false;

        // 安装程序下载到程序目录，主窗口下次启动时删除它
        private readonly string installPath = FileOpt.GetProcessDir() + CommonDef.RawInstallFilename;
        private string curVer;
        private string newVer = "";
        private string desp = "";
        /// <summary>
        /// The flags and version strings are written on a worker thread and read in the callback
        /// that the thread then runs through Dispatcher.Invoke.
        /// </summary>
        private bool isCheckOk = false;
        private bool isDownloadOk = false;

        public delegate void DelegateUpdateUI();

        public VersionWnd()
        {
            InitializeComponent();
            curVer = FileOpt.GetVersion(FileOpt.GetProcessPath());
            lbCurVer.Content = "当前版本：" + curVer;
            lbNewVer.Content = "正在检查更新…";

            Thread threadCheck = new Thread(CheckUpdateThread);
            threadCheck.IsBackground = true;
            threadCheck.Start();
        }

        // 读取更新文件，先试第一个地址，失败再试第二个
        private void CheckUpdateThread(object obj)
        {
            try
            {
                // The second address is read only when the first call returns false.
                isCheckOk = UpdateCommunication.GetVerInfo(CommonDef.UpdateConfigFileUrl, CommonDef.RawInstallFilename, ref newVer, ref desp, CommonDef.Xml_Cfg_File_Ver_Desp)
                    || UpdateCommunication.GetVerInfo(CommonDef.UpdateConfigFileHttpUrl, CommonDef.RawInstallFilename, ref newVer, ref desp, CommonDef.Xml_Cfg_File_Ver_Desp);
            }
            catch (Exception)
            {
                isCheckOk = false;
            }
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new DelegateUpdateUI(CheckFinish));
        }

        private void CheckFinish()
        {
            if (!isCheckOk)
            {
                lbNewVer.Content = "检查更新失败";
                return;
            }
            try
            {
                // Compared as System.Version, so 1.10.0 beats 1.9.0; a string that Version cannot
                // parse, such as an empty one, throws and shows as a failed check.
                if (new Version(newVer) > new Version(curVer))
                {
                    lbNewVer.Content = "最新版本：" + newVer;
                    tbDesp.Text = desp;
                    btUpdate.IsEnabled = true;
                    return;
                }
                lbNewVer.Content = "当前已是最新版本";
            }
            catch (Exception)
            {
                lbNewVer.Content = "检查更新失败";
            }
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            // Disabled so a second click cannot start another download; every failure path enables
            // it again.
            btUpdate.IsEnabled = false;
            lbTips.Content = "正在下载…";
            Thread threadDownload = new Thread(DownloadThread);
            threadDownload.IsBackground = true;
            threadDownload.Start();
        }

        private void DownloadThread(object obj)
        {
            isDownloadOk = HttpCommunication.Download(CommonDef.UpdateUrlDir + CommonDef.RawInstallFilename, installPath)
                || HttpCommunication.Download(CommonDef.UpdateHttpUrlDir + CommonDef.RawInstallFilename, installPath);
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new DelegateUpdateUI(DownloadFinish));
        }

        private void DownloadFinish()
        {
            if (!isDownloadOk)
            {
                lbTips.Content = "下载失败，请稍后重试";
                btUpdate.IsEnabled = true;
                return;
            }
            try
            {
                // If Process.Start throws, IsUpdateFinish stays false and the window stays open.
                Process.Start(installPath);
                IsUpdateFinish = true;
                Close();
            }
            catch (Exception)
            {
                lbTips.Content = "无法启动安装程序";
                btUpdate.IsEnabled = true;
            }
        }
    }
}
