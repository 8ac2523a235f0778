/*
 * Main window of the client. On construction it holds a machine-wide mutex so that only one
 * instance runs. It then loads the configuration, creates the shared PdfSignCom object and starts
 * three background threads: one sends link-click counts, one sends usage statistics and one checks
 * for updates. The link handlers open a page and raise a counter in dicUserActionInfo under a
 * lock, and the click-sender thread drains those counters. Closing takes two passes: the first
 * pass saves the configuration, sets IsStop and starts a waiter thread, and cancels the close
 * while IsThreadStoped is false. When the waiter sees the work finished, it sets IsThreadStoped
 * and calls Close again, and that call is let through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using log4net;
using log4net.Repository;
using System.Reflection;
using System.Threading;
using NSPdfSignCom;



namespace PdfSafeClientGui
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Wraps DataContext; the getter uses "as", so it returns null whenever DataContext holds
        /// anything other than a ViewMode.
        /// </summary>
        public ViewMode ViewModelRef
        {
            get
            {
                return this.DataContext as ViewMode;
            }
            set
            {
                this.DataContext = value;
            }
        }
        /// <summary>
        /// Re-enables the add, add-folder, delete, task grid and execute controls of all five task
        /// groups in one call.
        /// </summary>
        public void enableAction()
        {
            btAdd.IsEnabled = true;
            btAddFolder.IsEnabled = true;
            btDel.IsEnabled = true;
            dgSignTask.IsEnabled = true;
            btExe.IsEnabled = true;

            btOlAdd.IsEnabled = true;
            btOlAddFolder.IsEnabled = true;
            btOlDel.IsEnabled = true;
            dgOlSignTask.IsEnabled = true;
            btOlExe.IsEnabled = true;

            btEncryAdd.IsEnabled = true;
            btEncryAddFolder.IsEnabled = true;
            btEncryDel.IsEnabled = true;
            dgEncryTask.IsEnabled = true;
            btEncryExe.IsEnabled = true;

            btDecryAdd.IsEnabled = true;
            btDecryAddFolder.IsEnabled = true;
            btDecryDel.IsEnabled = true;
            dgDecryTask.IsEnabled = true;
            btDecryExe.IsEnabled = true;

            btTsaAdd.IsEnabled = true;
            btTsaAddFolder.IsEnabled = true;
            btTsaDel.IsEnabled = true;
            dgTsaTask.IsEnabled = true;
            btTsaExe.IsEnabled = true;
        }

        public static PdfSignCom pdfSignCom;
        public static ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static Config config;
        /// <summary>
        /// Kept in a static field so the mutex created by IsRunning stays referenced for the life
        /// of the process.
        /// </summary>
        public static Mutex run;

        private static string HaveNewVersion = "新版本";
        private static bool IsExistNewVer = false;
        private Thread ThreadWait;

        /// <summary>
        /// Shutdown flags shared between the UI thread and the background threads. IsStop ends the
        /// click-sender loop. The two Is…ThreadRun flags and ViewMode.IsExecuting are polled by the
        /// closing waiter. IsThreadStoped decides whether Window_Closing cancels.
        /// </summary>
        public static bool IsStop = false;
        public static bool IsUserActThreadRun = false;
        public static bool IsUserStatThreadRun = false;
        public static bool IsThreadStoped = false;
        public static string ProdVersion = "";
        public static string ProdName = "";

        /// <summary>
        /// Click counters keyed by link name. The UI handlers increment them and the sender thread
        /// subtracts what it has sent, so every access goes through lock on the dictionary.
        /// </summary>
        public static Dictionary<string, int> dicUserActionInfo = new Dictionary<string, int>();
        

        public static bool IsRunning()
        {
            bool ret;
            // initiallyOwned is true and the name has the Global prefix, so ret is false when any
            // session on the machine already created the mutex.
            run = new Mutex(true, "Global\\PdfSafeClientGui", out ret);
            if (ret)
            {
                return false;
            }
            log.Info("已经运行 PdfSafeClientGui.exe");
            return true;
        }

        /// <summary>
        /// Runs until IsStop is set. Each pass sends the pending count of each link that has one,
        /// then sleeps. The do-while makes at least one pass even if IsStop is already true.
        /// </summary>
        public void SendUserActionThread(object obj)
        {
            do
            {
                IsUserActThreadRun = true;
                
                string product = FileOptions.FileOpt.GetProductName();

                // The keys are copied first so that the loop enumerates a separate list rather
                // than the shared dictionary.
                List<string> linkListKey = new List<string>();
                linkListKey.AddRange(dicUserActionInfo.Keys);

                foreach (string link in linkListKey)
                {
                    int cnt;
                    lock (dicUserActionInfo) cnt = dicUserActionInfo[link];
                    if (cnt > 0 &&
                        Communication.UserStatCommunication.SendUserAction(CommonDef.FeedbackUrl,
                            product, link, cnt))
                    {
                        // The count sent is taken off only after a successful send, so a failed
                        // send is retried on the next pass and clicks made meanwhile are kept.
                        lock (dicUserActionInfo) dicUserActionInfo[link] -= cnt;
                    }

                    // 假如有老板点击太频繁，每次间隔至少1s发送一次统计
                    Thread.Sleep(1000);
                    // IsStop is checked after every link, so a shutdown waits at most for the
                    // current send and a one-second sleep.
                    if (IsStop)
                    {
                        break;
                    }
                }
                // With the three keys added in the constructor, one full pass takes about four
                // seconds of sleeping plus the sends.
                Thread.Sleep(1000);
            } while (!IsStop);

            IsUserActThreadRun = false;
        }
        
        /// <summary>
        /// Makes a single statistics send. The flag stays true during it so that closing waits for
        /// the send to return.
        /// </summary>
        public void SendUserStatisticsThread(object obj)
        {
            IsUserStatThreadRun = true;
            Communication.UserStatCommunication.SendUserStatistics(CommonDef.FeedbackUrl);
            IsUserStatThreadRun = false;
        }

        /// <summary>
        /// Asks the update service for the latest version, tries the second URL if the first query
        /// fails, and compares the result with this executable's version.
        /// </summary>
        public void CheckUpdate()
        {
            try
            {
                string newVer = "";
                string newDesp = "";

                string curVer = FileOptions.FileOpt.GetVersion(FileOptions.FileOpt.GetProcessPath());

                if (!Communication.UpdateCommunication.GetVerInfo(CommonDef.UpdateConfigFileUrl, CommonDef.RawInstallFilename, ref newVer, ref newDesp, CommonDef.Xml_Cfg_File_Ver_Desp))
                {
                    Communication.UpdateCommunication.GetVerInfo(CommonDef.UpdateConfigFileHttpUrl, CommonDef.RawInstallFilename, ref newVer, ref newDesp, CommonDef.Xml_Cfg_File_Ver_Desp);
                }

                // If neither query fills newVer, the Version constructor throws. The catch then
                // ends the check with the label unchanged.
                Version newVersion = new Version(newVer);
                Version curVersion = new Version(curVer);

                // Version compares part by part. For example, "1.2.10" against "1.2.9" gives 10 >
                // 9, so it is true, where a plain string comparison would not be.
                IsExistNewVer = (newVersion > curVersion);

                // The label belongs to the UI thread, so CheckFinish is marshalled through the
                // Dispatcher rather than called from this background thread.
                this.Dispatcher.Invoke(DispatcherPriority.SystemIdle, new DelegateUpdateUIPro(CheckFinish));
            }
            catch (Exception)
            {
            }
        }

        public void CheckFinish()
        {
            if (IsExistNewVer)
            {   lbCheckVer.Foreground = Brushes.Red;
                lbCheckVer.Content = HaveNewVersion;
            }
        }
        
        public MainWindow()
        {
            try
            {
                log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                if (log == null)
                {
                    log.Error("GetLogger failed.");
                    throw new Exception();
                }

                log.Info("进入 PdfSafeClientGui.exe");
                     
                // Checked before InitializeComponent, so a second instance shuts down without
                // building any UI.
                if (IsRunning())
                {
                    log.Info("已经运行 PdfSafeClientGui.exe");
                    Application.Current.Shutdown();
                    return;
                }            

                try
                {
                    // Deletes any installer file left in the program directory, so that a later
                    // copy does not meet an existing file. A failure here is ignored and start-up
                    // continues.
                    string rawInstallPath = FileOptions.FileOpt.GetProcessDir() + CommonDef.RawInstallFilename;
                    //copy 文件时，先删除可能存在文件
                    if (File.Exists(rawInstallPath))
                    {
                        File.Delete(rawInstallPath);
                    }
                }
                catch (Exception)
                {}      
                
                InitializeComponent();
                this.Closing += new System.ComponentModel.CancelEventHandler(Window_Closing);

                // The view model and the configuration both get a back-reference to this window
                // before LoadConfig, which runs after InitializeComponent has created the
                // controls.
                ViewModelRef = new ViewMode();
                ViewModelRef.View = this;
                config = Config.GetConfig();
                config.View = this;
                config.LoadConfig();

                pdfSignCom = new PdfSignCom();
                if (pdfSignCom == null)
                {
                    log.Error("PdfSignCom() failed.");
                    throw new Exception();
                }
    
                // These keys must exist before the threads start and before any click handler
                // runs, because the handlers and the sender index the dictionary directly.
                dicUserActionInfo.Add("buyLink", 0);
                dicUserActionInfo.Add("otherLink", 0);
                //Add 签名计数
                dicUserActionInfo.Add("signFile", 0);
    
                Thread ThreadUserAction = new Thread(SendUserActionThread);
                ThreadUserAction.IsBackground = true;
                ThreadUserAction.Start();
           
                Thread ThreadStatistics = new Thread(SendUserStatisticsThread);
                ThreadStatistics.IsBackground = true;
                ThreadStatistics.Start();

                Thread threadCheckUpdate = new Thread(CheckUpdate);
                threadCheckUpdate.IsBackground = true;
                threadCheckUpdate.Start();
            }
            catch (Exception e)
            {
                log.ErrorFormat("MainWindow exception: {0}",e.Message);
                throw e;
            }
        }

        public delegate void DelegateCloseWnd();
        public delegate void DelegateUpdateUIPro();

        /// <summary>
        /// Opens the purchase page and counts the click under the lock shared with the sender
        /// thread.
        /// </summary>
        private void Buy_Click(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("https://buy.vendor.example/");
            lock (dicUserActionInfo) ++dicUserActionInfo["buyLink"];
        }

        private void Register_Click(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("https://login.vendor.example/reg.html");
            lock (dicUserActionInfo) ++dicUserActionInfo["otherLink"];
        }

        private void TechSup_Click(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.vendor.example/contact/");
            lock (dicUserActionInfo) ++dicUserActionInfo["otherLink"];
        }

        private void Help_Click(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.vendor.example/contact/");
            lock (dicUserActionInfo) ++dicUserActionInfo["otherLink"];
        }

        /// <summary>
        /// Unlike the other link handlers, this one changes no counter.
        /// </summary>
        private void About_Click(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("http://help.adobe.com/zh_CN/acrobat/standard/using/WSAC8084C2-14F7-4841-9EF8-92106D22C3DB.w.html#WS8b24479264ec42284efd56d112be2a22ee6-8000");
        }

        private void FeedBack_Click(object sender, MouseButtonEventArgs e)
        {
            Window wnd = new FeedBackWnd();
            wnd.Owner = this;
            wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wnd.ShowDialog();
        }

        //版本
        private void Version_Click(object sender, MouseButtonEventArgs e)
        {
            // ShowDialog blocks until the version window closes. If that window reports a finished
            // update, this window is closed through the normal two-pass closing.
            Window wnd = new VersionWnd();
            wnd.Owner = this;
            wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wnd.ShowDialog();
            if (((VersionWnd)wnd).IsUpdateFinish == true)
            {
                this.Close();
            }
        }

        private void ShowClosingWnd()
        {
            Window wnd = new TipWnd("正在关闭…");
            wnd.Owner = this;
            wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wnd.ShowDialog();
        }
        
        /// <summary>
        /// Runs on a separate thread and uses Invoke to show the modal "closing" tip on the UI
        /// thread.
        /// </summary>
        private void ShowClosingWndThread(object obj)
        {
            this.Dispatcher.Invoke(DispatcherPriority.SystemIdle, new DelegateCloseWnd(ShowClosingWnd));
        }

        /// <summary>
        /// Polls every 100 ms until no task is executing and neither statistics thread is running.
        /// Because IsStop is already set, the click-sender loop ends on its own.
        /// </summary>
        private void WaitForCloseWndThread(object obj)
        {
            while (ViewMode.IsExecuting || IsUserActThreadRun || IsUserStatThreadRun)
            {
                Thread.Sleep(100);
            }
        
            // Set before Close is invoked, so the Window_Closing that follows lets the close
            // proceed instead of starting another waiter.
            IsThreadStoped = true;
            log.Info("退出：SignClientGui.exe");
            this.Dispatcher.Invoke(DispatcherPriority.SystemIdle, new DelegateCloseWnd(Close));
        }
        
        /// <summary>
        /// The close is cancelled until IsThreadStoped is true.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Also runs on a repeated close attempt while the waiter is still polling, so each
            // such attempt opens one more tip window.
            if (!IsThreadStoped)
            {
                Thread ThreadWnd = new Thread(ShowClosingWndThread);
                ThreadWnd.Start();
            }
      
            // Only the first attempt saves the configuration and starts the waiter; IsStop then
            // blocks this branch on later attempts.
            if (!IsThreadStoped && !IsStop)
            {
                ThreadWait = new Thread(WaitForCloseWndThread);
                ThreadWait.Start();

                config.Save();
                IsStop = true;
                // Covers the case where the waiter has already ended by this point; the flag is
                // then set here so this attempt is not cancelled.
                if (!ThreadWait.IsAlive)
                {
                    IsThreadStoped = true; 
                }
            }
      

            e.Cancel = !IsThreadStoped;
        }

        /// <summary>
        /// Puts the postfix options, the signature reason, location and contact fields, and rb128
        /// back to their defaults. Only the controls are changed here.
        /// </summary>
        private void RestoreSetting_Click(object sender, RoutedEventArgs e)
        {
            rbAddPostfix.IsChecked = true;
            tbSignPostfix.Text = "已签名";
            tbEncryPostfix.Text = "已加密";
            tbDecryPostfix.Text = "已解密";
            tbTsaPostfix.Text = "已附加时间戳";
            cbReplacePostfixFile.IsChecked = true;
            tbSignReason.Text = "";
            tbSignLocation.Text = "";
            tbSignContact.Text = "";
 
            rb128.IsChecked = true;

            log.Info("恢复默认设置");
        }

        /// <summary>
        /// Counted as "otherLink", the same bucket as the support, help and register links.
        /// </summary>
        private void Logo_Click(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.vendor.example/");
            lock (dicUserActionInfo) ++dicUserActionInfo["otherLink"];
        }
    }
}
