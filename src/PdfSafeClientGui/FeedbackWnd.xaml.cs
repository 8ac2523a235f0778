/*
 * Code-behind for the feedback window. It manages the gray placeholder texts of the description
 * and contact boxes, creates a FeedbackViewMode as its DataContext and shows submit results. The
 * constructor starts two background threads: one reads up to five ERROR lines from the run log
 * into FeedbackViewMode.LogErrInfo, and the other polls every 100 ms and reports the forum visits
 * counted by Forum_Click. Closing takes two passes. The first pass sets IsStop to end the polling
 * loop, cancels the close and starts a thread that calls Close again through the dispatcher; the
 * second pass goes through because IsThreadStoped is then true. A close is always cancelled while
 * a feedback submit is running.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PdfSafeClientGui
{
    /// <summary>
    /// FeedBackWnd.xaml 的交互逻辑
    /// </summary>
    public partial class FeedBackWnd : Window
    {
        /// <summary>
        /// This static counter holds forum visits not yet reported. The count sent is taken off
        /// only after a successful send, so after a failed send the count keeps growing and is sent
        /// again on the next 100 ms poll.
        /// </summary>
        public static int OpenForumCnt = 0;               // 打开论坛的次数
        /// <summary>
        /// Both flags start false, so the first focus on a box clears it; TextBox_LostFocus then
        /// sets them from whether real text remains.
        /// </summary>
        protected Boolean ContactHasText;                // 联系方式已经被填充过
        protected Boolean DescHasText;                   // 出错描述已经被填充过
        /// <summary>
        /// It is volatile so the polling thread sees the change made on the UI thread.
        /// </summary>
        protected volatile bool IsStop;                  // 窗口关闭过程中，另起一个线程定时刷新窗口关闭标志，直到其他线程都退出了，再把关闭标志设置为true

        /// <summary>
        /// This field is static, so each new window overwrites it with its own polling thread.
        /// </summary>
        private static Thread userAction;                //user action record
        protected volatile Boolean IsUserActThreadRun;    // 线程运行状态标志
        private Thread ThreadWait;                        // 窗口关闭过程中的另起的等待线程
        public delegate void DelegateCloseWnd();          // 委托类型定义
        /// <summary>
        /// Set by WaitForCloseWndThread; once it is true, Window_Closing lets the close go through.
        /// </summary>
        private Boolean IsThreadStoped = false;           // 关闭窗口是停止后线程标志

        // Constructor
        public FeedBackWnd()
        {
            InitializeComponent();
            // This thread keeps polling until Window_Closing sets IsStop.
            userAction = new Thread(this.SendUserActionThread);
            userAction.IsBackground = true;
            userAction.Start();

            // 文本框的事件
            tbDesc.GotFocus += new RoutedEventHandler(TextBox_GotFocus);       // 获得焦点
            tbDesc.LostFocus += new RoutedEventHandler(TextBox_LostFocus);     // 丢失焦点
            tbContact.GotFocus += new RoutedEventHandler(TextBox_GotFocus);    // 获得焦点
            tbContact.LostFocus += new RoutedEventHandler(TextBox_LostFocus);  // 丢失焦点

            // 获得进程日志info
            string processPath = FileOptions.FileOpt.GetProcessPath();
            // Turns the executable path into its log path, e.g. D:\app\tool.exe becomes
            // D:\app\RunLog\tool.log. Every ".exe" in the path is replaced, and a path without a
            // backslash makes Insert throw at pos -1.
            int pos = processPath.LastIndexOf("\\");
            processPath = processPath.Insert(pos, "\\RunLog");
            processPath = processPath.Replace(".exe", ".log");
            // The log is read off the UI thread and the result goes only to the static LogErrInfo,
            // so a submit made before this thread finishes sends the earlier value.
            new System.Threading.Thread(GetLogInfoThread) { IsBackground = true }.Start(processPath);

            // The view model reaches the controls through FeedbackView, so this link must be set
            // before the submit command can run.
            ViewModelRef = new FeedbackViewMode();
            ViewModelRef.FeedbackView = this;
        }

        public FeedbackViewMode ViewModelRef
        {
            get
            {
                // Returns null if DataContext holds anything other than a FeedbackViewMode.
                return DataContext as FeedbackViewMode;
            }
            set
            {
                DataContext = value;
            }
        }


        // 当联系方式或描述框获得焦点时
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // A box is cleared on focus only while it still shows its placeholder, as recorded by
            // DescHasText or ContactHasText; typed text is left alone.
            if (((object.Equals(sender, tbDesc)) && (false == DescHasText)) ||
                ((object.Equals(sender, tbContact)) && false == ContactHasText)
               )
            {
                ((TextBox)sender).Foreground = Brushes.Black;  // 输入数据设置成黑色
                ((TextBox)sender).Text = "";
            }
        }

        // 当联系方式或描述框失去焦点时，判断数据是否有输入
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            String str = ((TextBox)sender).Text;
            str = str.Trim();  // 去掉头尾空格
            if (object.Equals(sender, tbDesc))
            {
                // Empty text or either description placeholder brings back the placeholder of the
                // checked radio button in gray. If neither button is checked, the old text stays
                // but is still grayed and counted as empty.
                if ((str.Length <= 0) ||  // 为空 或者
                    (0 == str.CompareTo(FeedbackViewMode.ErrorDesc)) ||
                    (0 == str.CompareTo(FeedbackViewMode.AdviceDesc))
                    )
                {
                    if (rbAdvice.IsChecked == true)   // 选择了 修改建议 单选框
                    {
                        tbDesc.Text = FeedbackViewMode.AdviceDesc;
                    }

                    if (rbError.IsChecked == true)   // 选择了 问题反馈 单选框
                    {
                        tbDesc.Text = FeedbackViewMode.ErrorDesc;
                    }
                    tbDesc.Foreground = Brushes.Gray;  // 设置成灰色，视为没有输入信息
                    DescHasText = false;               // 还没有输入过信息
                }
                else
                {
                    DescHasText = true;   // 已经输入过，没必要恢复默认提示信息
                }
            }
            else if (object.Equals(sender, tbContact))
            {
                // For the contact box, empty text or its placeholder brings back ContactDesc in
                // gray.
                if ((str.Length <= 0) || (0 == str.CompareTo(FeedbackViewMode.ContactDesc)))
                {
                    tbContact.Text = FeedbackViewMode.ContactDesc;
                    tbContact.Foreground = Brushes.Gray;  // 设置成灰色，视为没有输入信息
                    ContactHasText = false;               // 还没有输入过信息
                }
                else
                {
                    ContactHasText = true;
                }
            }
        }


        // 获得log中的错误信息
        private string GetErrInfo(string path)
        {
            // 读取文件
            string sContext = "";
            // A missing or unreadable log yields an empty string instead of an exception.
            try
            {
                sContext = File.ReadAllText(path, Encoding.Default);
            }
            catch (Exception)
            {
                return "";
            }
            // 获得正则表达式
            Int32 Spos = sContext.Length;
            string sError = "";
            Regex r = new Regex(@".*ERROR.*");
            List<string> list = new List<string>();
            int iCount = 0;
            while (iCount < 5) // 五条ERROR信息
            {
                Spos = sContext.LastIndexOf("ERROR", Spos);
                if (-1 == Spos)
                {
                    break;
                }
                else
                {
                    // The window starts 35 characters before the hit and takes up to 200
                    // characters, cut short at the end of the text. E.g. ERROR at index 500 gives
                    // characters 465 to 664, and ERROR at index 20 is clamped to 0 to 199.
                    Spos -= 35;
                    Spos = Spos > 0 ? Spos : 0;
                    int len = 200;
                    if ((sContext.Length - Spos) < len)
                    {
                        len = sContext.Length - Spos;
                    }

                    string sTmp = sContext.Substring(Spos, len);
                    // Without a Singleline option, '.' does not match a newline, so the match is
                    // the first line in the window that contains ERROR, running from the window
                    // start or the start of that line to the end of the line.
                    Match m = r.Match(sTmp);
                    if (m.Success)
                    {
                        iCount++;
                        list.Add(m.ToString());
                    }
                    else
                    {
                        // When the window has no match, the search goes on from the previous
                        // newline.
                        Spos = sContext.LastIndexOf("\n", Spos);
                    }
                }
            }
            // Lines are joined with no separator; each match stops before its \n, so at most a \r
            // remains between them.
            foreach (string item in list)
            {
                sError += item;
            }
            return sError;
        }

        //获得错误日志信息
        private void GetLogInfoThread(object obj)
        {
            string processPath = (string)obj;
            FeedbackViewMode.LogErrInfo = GetErrInfo(processPath);
        }

        // 发送打开论坛的使用情况
        private void SendUserActionThread(object obj)
        {
            // Set when the loop starts and cleared when it ends. IsStop is checked before each
            // sleep, so leaving the loop can take one 100 ms pause plus any send in progress.
            IsUserActThreadRun = true;   // 发送使用情况的线程运行起来
            while (true)
            {
                if (IsStop)              // 如果其他线程都关闭窗口了
                {
                    break;
                }
                // 每隔100ms 检查自己需要退出没
                Thread.Sleep(100);

                // Polls every 100 ms and sends only when at least one visit is pending. Only the
                // count sent is taken off, so visits made during the send are kept.
                int cnt = OpenForumCnt;
                if (cnt > 0)                  // 如果有打开论坛的操作
                {
                    string product = FileOptions.FileOpt.GetProductName();

                    // SendUserAction runs on this thread, so a slow send delays the next check of
                    // IsStop.
                    if (Communication.UserStatCommunication.SendUserAction(CommonDef.FeedbackUrl, product, "otherLink", cnt))   // 发送成功
                    {
                        // Interlocked keeps clicks made during the send; e.g. if cnt 3 is sent
                        // while one more click arrives, the counter is left at 1.
                        Interlocked.Add(ref OpenForumCnt, -cnt);
                    }
                }


            } // end while
            IsUserActThreadRun = false;  // 本发送使用情况的线程已运行完并退出了
        }

        // 提交结果
        public void SubmitFinish()
        {
            // Runs on the UI thread, called through the dispatcher from SubmitThread after CurTips
            // has been set.
            btSubmit.IsEnabled = true;
            lbTips.Content = FeedbackViewMode.CurTips;
            // On success the button becomes the close button that OnSubmit checks for; on failure
            // it keeps its submit caption so the user can retry.
            if (true == string.Equals(FeedbackViewMode.CurTips, FeedbackViewMode.TipSuccess))
            {
                btSubmit.Content = FeedbackViewMode.BtnCaptionClose;  // 按钮文本换成 “关闭”
            }
            if (FeedbackViewMode.CurTips == FeedbackViewMode.TipFail)
            {
                lbTips.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Puts in the bug placeholder only while the box is empty or still shows either
        /// placeholder, so typed text survives switching types; the text color is not changed here.
        /// </summary>
        private void rbError_Checked(object sender, RoutedEventArgs e)   // 如果选中了 错误修复
        {
            String str = tbDesc.Text;
            str = str.Trim();  // 去掉头尾空格
            if ((str.Length <= 0) || // 为空 或者
                (0 == str.CompareTo(FeedbackViewMode.ErrorDesc)) ||
                (0 == str.CompareTo(FeedbackViewMode.AdviceDesc))
                )
            {
                tbDesc.Text = FeedbackViewMode.ErrorDesc;
            }
        }

        /// <summary>
        /// Does the same for the advice placeholder.
        /// </summary>
        private void rbAdvice_Checked(object sender, RoutedEventArgs e)  // 如果选中了 修改建议
        {
            String str = tbDesc.Text;
            str = str.Trim();  // 去掉头尾空格
            if ((str.Length <= 0) || // 为空 或者
                (0 == str.CompareTo(FeedbackViewMode.ErrorDesc)) ||
                (0 == str.CompareTo(FeedbackViewMode.AdviceDesc))
                )
            {
                tbDesc.Text = FeedbackViewMode.AdviceDesc;
            }
        }

        private void Forum_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("https://bbs.example/forum-58-1.html");  // 论坛地址
            // The counter is incremented atomically because the polling thread subtracts from it.
            Interlocked.Increment(ref OpenForumCnt);
        }

        // 关闭窗口是开的线程
        private void WaitForCloseWndThread(object obj)
        {
            // Runs on its own thread. It marks the stop as done, then calls Close on the UI thread
            // at SystemIdle priority and waits for it, which raises Window_Closing a second time.
            IsThreadStoped = true;
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new DelegateCloseWnd(this.Close));
        }

        // 关闭窗口
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // 1 首先判断有没有正在提交的线程
            // 2 判断发送使用情况线程是否停止
            // 如果有线程运行，那么关闭操作无效

            if (FeedbackViewMode.IsSubmiting)
            {
                // 提示
                lbTips.Foreground = Brushes.Red;
                // Closing is refused while a submit is in flight; only the tip color changes, not
                // its text.
                e.Cancel = true;
                return;
            }

            // 先判断一下线程是否真正退出了
            if ((false == IsThreadStoped) && (false == IsStop))
            {
                // Happens on the first pass only: IsStop ends the polling loop, and the new thread
                // issues the real close later.
                IsStop = true;  // 修改停止标志，另起一个线程来等待当前完毕，再退出

                ThreadWait = new Thread(WaitForCloseWndThread);  // 开线程来判断其他线程是否退出
                ThreadWait.Start();
                // This is checked right after Start, so the thread is normally still alive and
                // this close is cancelled; the later Close from that thread goes through because
                // IsThreadStoped is then true.
                if (false == ThreadWait.IsAlive)   // 如果另起的线程已经退出了
                {
                    IsThreadStoped = true;
                }
            }

            // cancel = true 表示窗口不能关闭，要等待一下
            e.Cancel = IsThreadStoped ? false : true;
        }
    }
}
