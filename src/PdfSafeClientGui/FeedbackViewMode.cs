/*
 * Collects a feedback form from the window it is given, packs it into a JSON request and posts it
 * on a background thread, then hands the result back to that window. OnSubmit runs on the UI
 * thread: it checks the description, reads the radio buttons and the contact box, builds the JSON
 * and starts SubmitThread. SubmitThread sends the request, checks the reply with CheckRecv, stores
 * the resulting tip in the static CurTips and then calls the window's SubmitFinish through its
 * dispatcher, waiting for it to finish. FeedbackView must be set before any submit, and the static
 * fields are shared by every instance and thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.ComponentModel;

using NSPdfSignCom;
using Newtonsoft.Json;
using Microsoft.Practices.Composite.Presentation.Commands;


namespace PdfSafeClientGui
{
    public class FeedbackViewMode : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        // 一些需要显示的字符串
        public static string ErrorDesc = "请详细描述您遇到的问题和现象，有助于我们快速定位和解决问题。如：这个问题是如何产生的，有什么现象？";
        /// <summary>
        /// ErrorDesc, AdviceDesc and ContactDesc also serve as gray placeholder texts: a box whose
        /// trimmed text equals one of them counts as empty, both here and in the window.
        /// </summary>
        public static string AdviceDesc = "请详细描述您的建议和意见，有助于我们改善产品的用户体验";
        public static string ContactDesc = "留下您的QQ、邮箱或电话，方便我们联系您";
        public static string TipSuccess = "您的反馈已提交成功！我们会尽快处理，非常感谢您对我们工作的支持";
        public static string TipFail = "提交失败！请重试，或者在论坛中给我们留言";
        public static string TipEmptyDesp = "描述信息不能为空";
        public static string TipSubmiting = "正在提交...";
        public static string BtnCaptionClose = "关闭";

        /// <summary>
        /// A background thread of the window fills this from the run log. OnSubmit sends whatever
        /// it holds at that moment as loginfo, which is empty until that thread has finished at
        /// least once.
        /// </summary>
        public static string LogErrInfo = "";
        public static string CurTips = "";  // 反馈结果提示
        /// <summary>
        /// Written by SubmitThread and read by the window's Closing handler, which refuses to close
        /// while this is true.
        /// </summary>
        public static bool IsSubmiting = false;          // 是否正在提交

        private delegate void DelegateEnableAction();

        public ICommand SubmitCmd { get; set; }

        // Constructor
        public FeedbackViewMode()
        {
            // CanExecute always returns true, so repeat submits are blocked by disabling the
            // button in OnSubmit, not by the command.
            SubmitCmd = new DelegateCommand<object>(OnSubmit, arg =>
            {
                return true;
            });
        }

        public FeedBackWnd FeedbackView
        {
            get;
            set;
        }

        private void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so an unsubscribe on another thread between
            // the null check and the call cannot leave it null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        /// <summary>
        /// Deletes filePath unless msg contains any of the three State error strings; for those
        /// errors the file is kept.
        /// </summary>
        private void DeleteFileByException(String msg, String filePath)
        {
            if ((-1 == msg.IndexOf(State.STR_ERR_UNCONNTSA))
                && (-1 == msg.IndexOf(State.STR_ERR_OUTPUTOPENED))
                && (-1 == msg.IndexOf(State.STR_ERR_ENCRYPTED_EDITCOPY))
                )
            {
                File.Delete(filePath);
            }
        }

        public void OnSubmit(object obj)
        {
            FeedbackView.lbTips.Content = "";
            FeedbackView.lbTips.Foreground = Brushes.Green;

            // After a successful submit, SubmitFinish relabels the button with BtnCaptionClose, so
            // the same command then closes the window instead of sending again.
            if (true == BtnCaptionClose.Equals(FeedbackView.btSubmit.Content))
            {
                // 如果是关闭按钮操作
                FeedbackView.Close();
                return;
            }

            // 数据检查
            string desc = FeedbackView.tbDesc.Text;
            desc = desc.Trim();
            // Rejects a description that is empty after trimming or still equals either
            // placeholder; the button has not been disabled yet, so the user can correct the text
            // and retry.
            if ((0 == (desc.CompareTo(""))) || (0 == desc.CompareTo(ErrorDesc)) || (desc.CompareTo(AdviceDesc) == 0))
            {
                FeedbackView.lbTips.Foreground = Brushes.Red;
                FeedbackView.lbTips.Content = TipEmptyDesp;
                return;
            }

            // 问题类型
            string msgType = "";

            if (true == FeedbackView.rbError.IsChecked)   // 问题项
            {
                // msgType stays empty if neither radio button is checked.
                msgType = "bug";
            }
            else if (true == FeedbackView.rbAdvice.IsChecked) 
            {
                msgType = "advice";
            }

            FeedbackView.lbTips.Content = TipSubmiting;
            // Only SubmitFinish enables the button again, once the reply has been handled.
            FeedbackView.btSubmit.IsEnabled = false;      // 按钮变灰，不能再次提交

            // 联系方式
            string contact = FeedbackView.tbContact.Text;
            contact = contact.Trim();
            // An empty box or the untouched placeholder is sent as an empty contact.
            if ((0 == (contact.CompareTo(""))) || (0 == contact.CompareTo(ContactDesc)))
            {
                contact = "";
            }

            // 客户端信息
            string processPath = FileOptions.FileOpt.GetProcessPath();
            string version = FileOptions.FileOpt.GetVersion(processPath);
            string product = FileOptions.FileOpt.GetProductName();

            // 把用户反馈信息转换成json 字符串
            StringWriter textWriter = new StringWriter();
            JsonWriter jsonWriter = new JsonTextWriter(textWriter); 
            // Properties are written in a fixed order, e.g.
            // {"type":"msgReq","product":...,"version":...,"loginfo":...,"msgType":"bug","contact":"","desc":...,"platform":"windows"}.
            jsonWriter.WriteStartObject();

            jsonWriter.WritePropertyName("type");
            jsonWriter.WriteValue("msgReq");

            jsonWriter.WritePropertyName("product");
            jsonWriter.WriteValue(product); // 产品名称

            jsonWriter.WritePropertyName("version");  // 产品版本
            jsonWriter.WriteValue(version);

            jsonWriter.WritePropertyName("loginfo");
            jsonWriter.WriteValue(LogErrInfo);

            jsonWriter.WritePropertyName("msgType");
            jsonWriter.WriteValue(msgType);

            jsonWriter.WritePropertyName("contact");
            jsonWriter.WriteValue(contact);

            jsonWriter.WritePropertyName("desc");
            jsonWriter.WriteValue(desc);

            jsonWriter.WritePropertyName("platform");
            jsonWriter.WriteValue("windows");
            jsonWriter.WriteEndObject();
            // Flush pushes all written tokens into textWriter before its buffer is read.
            jsonWriter.Flush();
            string strJsonContent = textWriter.GetStringBuilder().ToString();

            Console.WriteLine(strJsonContent);
            // 开启一个线程发送反馈信息给后台
            Thread tFeedback = new Thread(SubmitThread);
            // As a background thread it does not keep the process alive if the application exits
            // mid-send.
            tFeedback.IsBackground = true;
            tFeedback.Start(strJsonContent);
        }

        // 提交线程
        private void SubmitThread(object obj)
        {
            IsSubmiting = true;
            string strJsonContent = (string)obj;

            string recv = Communication.HttpCommunication.SendRecv(CommonDef.FeedbackUrl, strJsonContent);

            // Any reply that CheckRecv rejects, including an empty one, produces TipFail.
            if (true != CheckRecv(recv))
            {
                CurTips = TipFail;
            }
            else
            {
                CurTips = TipSuccess;
            }

            // 刷新UI 线程
            FeedbackView.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new DelegateEnableAction(FeedbackView.SubmitFinish));

            // Cleared only after Invoke returns, and Invoke blocks until SubmitFinish has run on
            // the UI thread, so the window cannot close between the reply and the UI update.
            IsSubmiting = false;
        }

        // 检查接收到网页服务器的数据对不对
        private bool CheckRecv(string recv)
        {
            if (String.IsNullOrEmpty(recv)) { return false; }

            JsonReader jReader = new JsonTextReader(new StringReader(recv));
            // A token whose value is "msgResp" counts as success wherever it appears, as a
            // property name or as a value. A reply that is not JSON counts as failure.
            try
            {
                while (jReader.Read())
                {
                    if (jReader.Value != null)
                    {
                        if (true == string.Equals(jReader.Value.ToString(), "msgResp"))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (JsonReaderException)
            {
            }
            // Reached when the reply ends without a msgResp token.
            return false;
        }
    }
}
