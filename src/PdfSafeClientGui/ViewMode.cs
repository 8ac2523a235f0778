/*
 * Runs batch PDF jobs from a WPF window in five groups: ordinary signing, online signing,
 * encryption, decryption and timestamping. Each group keeps an observable list of Task rows bound
 * to a grid, with commands to add files or whole folders, remove the selected rows and run the
 * batch. A run handler checks its inputs on the UI thread and writes the first problem into the
 * first row's State. It then disables the group's controls, copies the inputs into a TaskParam
 * subclass and starts a new thread. ExecuteThread picks the operation from the parameter's runtime
 * type, writes each file through a temp file, and at the end asks the View's dispatcher to run
 * enableAction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using System.Windows.Forms;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Interop;
using System.Windows.Threading;
using NSPdfSignCom;

namespace PdfSafeClientGui
{
    public partial class ViewMode: INotifyPropertyChanged
    {
        #region 解密
        /// <summary>
        /// Backing list for the decryption grid. OnExeDecry passes this same instance to the worker
        /// through DecryTaskParam.taskList, and the worker updates each row's State from its own
        /// thread.
        /// </summary>
        private ObservableCollection<Task> decryTaskList;
        /// <summary>
        /// The setter raises PropertyChanged only when a different collection instance is assigned.
        /// Adding or removing rows is reported by the ObservableCollection itself, not by this
        /// setter.
        /// </summary>
        public ObservableCollection<Task> DecryTaskList
        {
            get { return decryTaskList; }
            set
            {
                if (decryTaskList != value)
                {
                    decryTaskList = value;
                    OnPropertyChanged("DecryTaskList");
                }
            }
        }
        /// <summary>
        /// The constructor creates each of these as a DelegateCommand whose can-execute test always
        /// returns true. Whether a button can be used is therefore controlled through its IsEnabled
        /// property in the run handlers, not through the command.
        /// </summary>
        public ICommand DecrySelectPfxCmd { get; set; }
        public ICommand DecrySelectStorePfxCmd { get; set; }
        public ICommand AddDecryCmd { get; set; }
        public ICommand AddFolderDecryCmd { get; set; }
        public ICommand ExeDecryCmd { get; set; }
        public ICommand RemoveDecryCmd { get; set; }
        /// <summary>
        /// Only puts the chosen file path into tbDecryPfxPath. The file is neither opened nor
        /// checked here; OnExeDecry checks the path and password when the batch starts.
        /// </summary>
        private void OnDecrySelectPfx(object obj)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "选择PFX文件";
            dlg.Filter = "PFX文件(*.pfx, *.p12)|*.pfx|All files (*.*)|*.*";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                string filePath = dlg.FileName;
                View.tbDecryPfxPath.Text = filePath;
            }
        }

        /// <summary>
        /// Offers the current user's personal certificates, filtered by two rules, in the Windows
        /// picker. The chosen certificate's simple name, with a label prefix, goes into the
        /// decryption path box.
        /// </summary>
        private void OnDecrySelectStorePfx(object obj)
        {
            X509Certificate2 selectedCert = null;
            // Native handle of the WPF window, so the Windows certificate picker opens as a dialog
            // owned by this window.
            IntPtr hWnd = new WindowInteropHelper(View).Handle;
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            store.Open(OpenFlags.ReadOnly);
            // Both collections start as full copies of the store's certificates, and the loop
            // below splits them by issuer.
            X509Certificate2Collection certListZTXZ = new X509Certificate2Collection(store.Certificates);
            X509Certificate2Collection certListHZ = new X509Certificate2Collection(store.Certificates);

            // After this loop certListZTXZ holds only certificates whose Issuer contains the
            // tested substring, and certListHZ holds all the others. Each certificate is removed
            // from exactly one of the two lists, so each ends up in exactly one.
            foreach (X509Certificate2 cert in store.Certificates)
            {
                string strIssuer = cert.Issuer;
                if (!strIssuer.Contains("WoSign CA"))
                {
                    certListZTXZ.Remove(cert);
                }
                if (strIssuer.Contains("WoSign CA"))
                {
                    certListHZ.Remove(cert);
                }
            }
            // The substring group is kept only where a certificate carries the given certificate
            // policy, and the other group only where it carries the given enhanced key usage.
            // validOnly false keeps expired or untrusted certificates as candidates.
            X509Certificate2Collection ret = certListZTXZ.Find(
                    X509FindType.FindByCertificatePolicy,
                    "1.3.6.1.4.1.36305.1.3.1",
                    false);
            X509Certificate2Collection contentHZ = certListHZ.Find(
                    X509FindType.FindByApplicationPolicy,
                    "1.3.6.1.5.5.7.3.2",
                    false);
            // The merged collection lists the substring group first and is all the picker offers.
            ret.AddRange(contentHZ);
            // SingleSelection returns at most one certificate, and the null title and message
            // leave the dialog's default texts in place.
            X509Certificate2Collection contentSelect = X509Certificate2UI.SelectFromCollection(
                ret,
                null,
                null,
                X509SelectionFlag.SingleSelection,
                hWnd);
            // Cancelling the dialog returns an empty collection and leaves the current selection
            // untouched. The choice goes to the decryption tab only; the signing tab keeps its own.
            if (contentSelect.Count > 0)
            {
                selectedCert = contentSelect[0];
                View.tbDecryPfxPath.Text = "证书库证书：" + selectedCert.GetNameInfo(X509NameType.SimpleName, false);
            }
            store.Close();
        }
        /// <summary>
        /// Adds each picked file as a waiting row. Unlike the signing group, this makes no
        /// duplicate check, so the same path can be queued twice and processed twice.
        /// </summary>
        public void OnAddDecry(object obj)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "选择PDF文件";
            dlg.Filter = "PDF文件(*.pdf)|*.pdf|All files (*.*)|*.*";
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                foreach (string filepath in dlg.FileNames)
                {
                    Task task = new Task();
                    task.FilePath = filepath;
                    task.State = State.STR_WAITING;
                    decryTaskList.Add(task);
                }
            }
        }
        /// <summary>
        /// Adds a waiting row for every *.pdf file under the chosen folder and all its subfolders.
        /// Directory.GetFiles builds the whole array before any row is added, so a listing failure,
        /// such as an unreadable subfolder, adds nothing and only shows the message box.
        /// </summary>
        public void OnAddFolderDecry(object obj)
        {
            try
            {
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.Description = "请选择文件路径";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string sourcePath = dlg.SelectedPath;
                    // GetParent returns null for a drive root such as C:\, so picking a whole
                    // drive returns without adding anything or showing a message.
                    if (Directory.GetParent(sourcePath) == null)
                        return;
                    string[] fileNames = Directory.GetFiles(sourcePath, "*.pdf", SearchOption.AllDirectories);
                    foreach (string filepath in fileNames)
                    {
                        Task task = new Task();
                        task.FilePath = filepath;
                        task.State = State.STR_WAITING;
                        decryTaskList.Add(task);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("无法读取文件夹：" + ex.Message);
            }
        }
        /// <summary>
        /// The selected rows are copied to a separate list first. Removing an item from the bound
        /// collection also changes the grid's SelectedItems, which would alter the collection being
        /// enumerated.
        /// </summary>
        public void OnRemoveDecry(object obj)
        {
            List<Task> dels = new List<Task>();
            foreach (var task in View.dgDecryTask.SelectedItems)
            {
                Task t = (Task)task;
                dels.Add(t);
            }
            foreach (Task del in dels)
            {
                decryTaskList.Remove(del);
            }
        }
        /// <summary>
        /// Validates the decryption inputs, locks the group's controls and starts ExecuteThread
        /// with a DecryTaskParam. Problems are reported in the first row's State rather than in a
        /// dialog.
        /// </summary>
        public void OnExeDecry(object obj)
        {
            // With no rows there is no row 0 to carry a message, so an empty list makes the
            // command do nothing.
            if (View.dgDecryTask.Items.Count < 1)
                return;
            // The checks run in this order: empty path, missing file, empty password. The first
            // one that fails sets its message and stops the run before any control is disabled.
            if (View.tbDecryPfxPath.Text.CompareTo("") == 0)
            {
                decryTaskList[0].State = "证书 不能为空！";
                return;
            }
            if (!File.Exists(View.tbDecryPfxPath.Text))
            {
                decryTaskList[0].State = "证书 路径错误！";
                return;
            }
            if (View.pbDecryPfxPswd.Password.CompareTo("") == 0)
            {
                decryTaskList[0].State = "密码 不能为空！";
                return;
            }

            // From here on the run is committed: there is no further check before the thread
            // starts.
            MainWindow.log.Info("执行解密");
            // The controls are disabled before the thread starts, so rows cannot be added or
            // removed while the worker walks the list by index. ExecuteThread ends by invoking
            // View.enableAction on the UI thread.
            View.btDecryAdd.IsEnabled = false;
            View.btDecryAddFolder.IsEnabled = false;
            View.btDecryDel.IsEnabled = false;
            View.dgDecryTask.IsEnabled = false;
            View.btDecryExe.IsEnabled = false;
            // Every row is reset, including the successes and errors of an earlier run, so a rerun
            // processes and reports every row again.
            foreach (Task obj1 in decryTaskList)
            {
                obj1.State = State.STR_WAITING;
            }

            // Values are read from WPF controls here, on the UI thread, because the worker cannot
            // read them. The task list is shared with the worker, not copied.
            DecryTaskParam param = new DecryTaskParam();
            param.taskList = decryTaskList;
            param.pfxPswd = View.pbDecryPfxPswd.Password;
            param.pfxPath = View.tbDecryPfxPath.Text;
            // rbReplaceFile and cbReplacePostfixFile are read by every group's run handler, so the
            // output mode is a single setting for all operations. IsChecked.Value throws
            // InvalidOperationException if a control reports null.
            param.isReplaceSrcFile = View.rbReplaceFile.IsChecked.Value;
            param.postfix = View.tbDecryPostfix.Text;
            param.isReplacePostfixFile = View.cbReplacePostfixFile.IsChecked.Value;
            param.isAES128 = View.rb128.IsChecked.Value;

            // Each run gets a new foreground thread, because IsBackground is left false. The
            // process therefore stays alive until the batch finishes, even if the window closes.
            Thread task_thread = new Thread(new ParameterizedThreadStart(ExecuteThread));
            task_thread.Start(param);
        }
        #endregion

        #region 加密
        /// <summary>
        /// Backing list for the encryption grid. The worker receives this same instance through
        /// EncryTaskParam.taskList.
        /// </summary>
        private ObservableCollection<Task> encryTaskList;
        public ObservableCollection<Task> EncryTaskList
        {
            get { return encryTaskList; }
            set
            {
                if (encryTaskList != value)
                {
                    encryTaskList = value;
                    OnPropertyChanged("EncryTaskList");
                }
            }
        }
        public ICommand AddEncryCmd { get; set; }
        public ICommand AddFolderEncryCmd { get; set; }
        public ICommand ExeEncryCmd { get; set; }
        public ICommand RemoveEncryCmd { get; set; }
        public ICommand SelectCerCmd { get; set; }
        
        /// <summary>
        /// Same as OnAddDecry, except that any exception from the dialog is swallowed without a
        /// message.
        /// </summary>
        public void OnEncryAdd(object obj)
        {
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = "选择PDF文件";
                dlg.Filter = "PDF文件(*.pdf)|*.pdf|All files (*.*)|*.*";
                dlg.Multiselect = true;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    foreach (string filepath in dlg.FileNames)
                    {
                        Task task = new Task();
                        task.FilePath = filepath;
                        task.State = State.STR_WAITING;
                        encryTaskList.Add(task);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Same recursive *.pdf collection and drive-root skip as OnAddFolderDecry, filling the
        /// encryption list.
        /// </summary>
        public void OnEncryAddFolder(object obj)
        {
            try
            {
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.Description = "请选择文件路径";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string sourcePath = dlg.SelectedPath;
                    if (Directory.GetParent(sourcePath) == null)
                        return;
                    string[] fileNames = Directory.GetFiles(sourcePath, "*.pdf", SearchOption.AllDirectories);
                    foreach (string filepath in fileNames)
                    {
                        Task task = new Task();
                        task.FilePath = filepath;
                        task.State = State.STR_WAITING;
                        encryTaskList.Add(task);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("无法读取文件夹：" + ex.Message);
            }
        }
        /// <summary>
        /// The selection is copied before removal for the same reason as in OnRemoveDecry.
        /// </summary>
        public void OnEncryRemove(object obj)
        {
            List<Task> dels = new List<Task>();
            foreach (var task in View.dgEncryTask.SelectedItems)
            {
                Task t = (Task)task;
                dels.Add(t);
            }
            foreach (Task del in dels)
            {
                encryTaskList.Remove(del);
            }
        }
        /// <summary>
        /// Encryption needs only an existing certificate file and no password. As in OnExeDecry, an
        /// empty list returns silently and input errors go to row 0.
        /// </summary>
        public void OnExeEncry(object obj)
        {
            if (View.dgEncryTask.Items.Count < 1)
                return;
            if (View.tbCerPath.Text.CompareTo("") == 0)
            {
                encryTaskList[0].State = "证书 不能为空！";
                return;
            }
            // Only existence is checked; whether the file is a usable certificate shows up per
            // file as an EncryptPdf failure in the worker.
            if (!File.Exists(View.tbCerPath.Text))
            {
                encryTaskList[0].State = "证书 路径错误！";
                return;
            }
            
            MainWindow.log.Info("执行加密");
            View.btEncryAdd.IsEnabled = false;
            View.btEncryAddFolder.IsEnabled = false;
            View.btEncryDel.IsEnabled = false;
            View.dgEncryTask.IsEnabled = false;
            View.btEncryExe.IsEnabled = false;
            foreach (Task obj1 in encryTaskList)
            {
                obj1.State = State.STR_WAITING;
            }

            EncryTaskParam param = new EncryTaskParam();
            param.taskList = encryTaskList;
            param.cerPath = View.tbCerPath.Text;
            param.isReplaceSrcFile = View.rbReplaceFile.IsChecked.Value;
            param.postfix = View.tbEncryPostfix.Text;
            param.isReplacePostfixFile = View.cbReplacePostfixFile.IsChecked.Value;
            // ExecuteThread turns isAES128 into the mode number it passes to EncryptPdf.
            param.isAES128 = View.rb128.IsChecked.Value;

            Thread task_thread = new Thread(new ParameterizedThreadStart(ExecuteThread));
            task_thread.Start(param);
        }
        /// <summary>
        /// Chooses the certificate file whose path ExecuteThread passes to EncryptPdf. Only the
        /// path is stored, in tbCerPath.
        /// </summary>
        private void OnSelectCer(object obj)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "选择PFX文件";
            dlg.Filter = "CER文件(*.cer)|*.cer|All files (*.*)|*.*";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                string filePath = dlg.FileName;
                View.tbCerPath.Text = filePath;
            }
        }
        #endregion

        #region 在线签名
        /// <summary>
        /// Backing list for the online-signing grid. ExecuteOlThread reads this field directly; it
        /// is not passed in through the parameter object.
        /// </summary>
        private ObservableCollection<Task> signOlTaskList;
        public ObservableCollection<Task> SignOlTaskList
        {
            get { return signOlTaskList; }
            set
            {
                if (signOlTaskList != value)
                {
                    signOlTaskList = value;
                    OnPropertyChanged("SignOlTaskList");
                }
            }
        }

        /// <summary>
        /// ExecuteOlThread checks this flag before each row and stops the batch at the first row
        /// while it is false.
        /// </summary>
        private bool isLogined = false;
        public ICommand AddOlCmd { get; set; }
        public ICommand AddFolderOlCmd { get; set; }
        public ICommand RemoveOlCmd { get; set; }
        public ICommand ExeOlCmd { get; set; }
        /// <summary>
        /// Inputs for an online signing run. x1 and y1 are the width and height of the signature
        /// box, as in SigTaskParam. Their defaults of 200 and 80 are always replaced by parsed text
        /// in OnExecuteOl before the thread starts.
        /// </summary>
        public class SigOnlineTaskParam{
            public string pswd;
            public string username;
            public string picPath;
            public string logoPath;
            public int pageNum;
            public int x0;
            public int y0;
            public int x1 = 200;
            public int y1 = 80;
        }
        /// <summary>
        /// Adds picked files to the online list with no duplicate check, swallowing any exception.
        /// </summary>
        public void OnAddOl(object obj)
        {
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = "选择PDF文件";
                dlg.Filter = "PDF文件(*.pdf)|*.pdf|All files (*.*)|*.*";
                dlg.Multiselect = true;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    foreach (string filepath in dlg.FileNames)
                    {
                        Task task = new Task();
                        task.FilePath = filepath;
                        task.State = State.STR_WAITING;
                        signOlTaskList.Add(task);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Same recursive folder collection and drive-root skip as the other groups, filling the
        /// online list.
        /// </summary>
        public void OnAddFolderOl(object obj)
        {
            try
            {
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.Description = "请选择文件路径";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string sourcePath = dlg.SelectedPath;
                    if (Directory.GetParent(sourcePath) == null)
                        return;
                    string[] fileNames = Directory.GetFiles(sourcePath, "*.pdf", SearchOption.AllDirectories);
                    foreach (string filepath in fileNames)
                    {
                        Task task = new Task();
                        task.FilePath = filepath;
                        task.State = State.STR_WAITING;
                        signOlTaskList.Add(task);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("无法读取文件夹：" + ex.Message);
            }
        }
        /// <summary>
        /// Runs on a worker thread over signOlTaskList. If isLogined is false, it writes a
        /// login-failure message into the current row, invokes View.enableAction and returns.
        /// Otherwise it marks each row as processing and builds a temp path from the source file
        /// name.
        /// </summary>
        private void ExecuteOlThread(object obj)
        {
            try
            {
                SigOnlineTaskParam param = (SigOnlineTaskParam)obj;
                for (int i = 0; i < signOlTaskList.Count; i++)
                {
                    if (isLogined == false)
                    {
                        signOlTaskList[i].State = "登录失败！请检查输入！";
                        // Invoke blocks this thread until the UI thread has run enableAction.
                        // SystemIdle priority queues the call behind all other pending dispatcher
                        // work.
                        View.Dispatcher.Invoke(DispatcherPriority.SystemIdle, new DelegateEnableAction(View.enableAction));
                        return;
                    }
                    
                    signOlTaskList[i].State = State.STR_PROCESSING;
                    string srcFile = signOlTaskList[i].FilePath;
                    // Unlike ExecuteThread, this temp path reuses the source file's name instead
                    // of a new GUID name.
                    string tmpFile = System.IO.Path.GetTempPath() + "\\" + System.IO.Path.GetFileName(srcFile);
                }
                View.Dispatcher.Invoke(DispatcherPriority.SystemIdle, new DelegateEnableAction(View.enableAction));
            }
            catch (System.Exception ex)
            {
                // The exception is logged with its message and then rethrown to this thread's top
                // level.
                MainWindow.log.ErrorFormat("ExecuteOlThread exception: {0}", ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Disables the online controls first and then parses the page number and box fields.
        /// Unlike OnExecute there is no empty-list check here, which is why the catch tests Count
        /// before writing into row 0.
        /// </summary>
        public void OnExecuteOl(object obj)
        {
            MainWindow.log.Info("执行在线签名");
            View.btOlAdd.IsEnabled = false;
            View.btOlAddFolder.IsEnabled = false;
            View.btOlDel.IsEnabled = false;
            View.dgOlSignTask.IsEnabled = false;
            View.btOlExe.IsEnabled = false;

            // The user name and password travel in the parameter object to the worker; they are
            // not checked here.
            SigOnlineTaskParam param = new SigOnlineTaskParam();
            param.pswd = View.pbUserPswd.Password;
            param.username = View.tbUserName.Text;
            param.picPath = View.tbPicPath.Text;
            param.logoPath = "";
            // Empty or non-numeric text makes int.Parse throw here, after the buttons are already
            // disabled; the catch shows the input message and enables them again.
            try
            {
                // int.Parse throws FormatException for empty or non-numeric text and
                // OverflowException for values outside the int range.
                param.pageNum = int.Parse(View.tbOlPageNum.Text);
                param.x0 = int.Parse(View.tbOlX0.Text);
                param.y0 = int.Parse(View.tbOlY0.Text);
                param.x1 = int.Parse(View.tbOlX1.Text);
                param.y1 = int.Parse(View.tbOlY1.Text);
            }
            catch (System.Exception)
            {
                if (signOlTaskList.Count > 0)
                {
                    signOlTaskList[0].State = "请检查输入信息！";
                }
                View.btOlAdd.IsEnabled = true;
                View.btOlAddFolder.IsEnabled = true;
                View.btOlDel.IsEnabled = true;
                View.dgOlSignTask.IsEnabled = true;
                View.btOlExe.IsEnabled = true;
                return;
            }
            // The new foreground thread receives the filled SigOnlineTaskParam as its start
            // argument.
            Thread task_thread = new Thread(new ParameterizedThreadStart(ExecuteOlThread));
            task_thread.Start(param);
        }
        /// <summary>
        /// The selection is copied before removal, as in the other remove handlers.
        /// </summary>
        public void OnRemoveOl(object obj)
        {
            List<Task> dels = new List<Task>();
            foreach (var task in View.dgOlSignTask.SelectedItems)
            {
                Task t = (Task)task;
                dels.Add(t);
            }
            foreach (Task del in dels)
            {
                signOlTaskList.Remove(del);
            }
        }
        #endregion
        #region  普通签名
        /// <summary>
        /// Backing list for the ordinary-signing grid. It is the only list filled through
        /// AddFileToList, so it is the only one without duplicate paths.
        /// </summary>
        private ObservableCollection<Task> signTaskList;
        public ObservableCollection<Task> SignTaskList
        {
            get { return signTaskList; }
            set
            {
                if (signTaskList != value)
                {
                    signTaskList = value;
                    OnPropertyChanged("SignTaskList");
                }
            }
        }

        /// <summary>
        /// After a successful pick from either source, exactly one of these flags is true; both
        /// false means no certificate has been chosen yet. OnExecute uses them to decide whether
        /// certCtx must first be loaded from the PFX file.
        /// </summary>
        private bool IsSelCertFromPfx = false;
        private bool IsSelCertFromStore = false;
        /// <summary>
        /// Certificate used for signing. A store pick assigns it at once. A PFX pick leaves it
        /// unchanged until OnExecute loads the file with the password. It reaches the worker as
        /// SigTaskParam.xcert.
        /// </summary>
        public X509Certificate2 certCtx = null;
        public ICommand SelectPfxCmd { get; set; }
        public ICommand SelectStorePfxCmd { get; set; }
        public ICommand SelectPicCmd { get; set; }
        public ICommand AddCmd { get; set; }
        public ICommand AddFolderCmd { get; set; }
        public ICommand RemoveCmd { get; set; }
        public ICommand ExeCmd { get; set; }

        /// <summary>
        /// Adds signing inputs to the shared TaskParam fields. x1 and y1 are the box's width and
        /// height, not a second corner, because ExecuteThread adds them to x0 and y0.
        /// </summary>
        public class SigTaskParam : TaskParam{
            public X509Certificate2 xcert;
            public string picPath;
            public string logoPath;
            public string location;
            public string reason;
            public string contact;
            public int pageNum;
            public int x0;
            public int y0;
            public bool visible;
            public int x1 = 200;
            public int y1 = 80;
        }
        
        /// <summary>
        /// Records a PFX file as the certificate source and shows the password box. The file is
        /// loaded only when the batch runs, so a wrong password is reported at that point.
        /// </summary>
        private void OnSelectPfx(object obj)
        {
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = "选择PFX文件";
                dlg.Filter = "PFX文件(*.pfx, *.p12)|*.pfx|All files (*.*)|*.*";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    IsSelCertFromPfx = true;
                    IsSelCertFromStore = false;
                    string filePath = dlg.FileName;
                    View.tbPfxPath.Text = filePath;
                    OnDisplayPfxPswd(obj);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Uses the same issuer split and policy filters as OnDecrySelectStorePfx, but for signing.
        /// A pick stores the certificate in certCtx and hides the password box, since a store
        /// certificate is used without a PFX password.
        /// </summary>
        private void OnSelectStorePfx(object obj)
        {
            X509Certificate2 selectedCert = null;
            IntPtr hWnd = new WindowInteropHelper(View).Handle;
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            // OpenExistingOnly fails if the store does not exist. Because no ReadWrite bit is set,
            // the store opens read-only.
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection certListZTXZ = new X509Certificate2Collection(store.Certificates);
            X509Certificate2Collection certListHZ = new X509Certificate2Collection(store.Certificates);

            foreach (X509Certificate2 cert in store.Certificates)
            {
                string strIssuer = cert.Issuer;
                if (!strIssuer.Contains("WoSign CA"))
                {
                    certListZTXZ.Remove(cert);
                }
                if (strIssuer.Contains("WoSign CA"))
                {
                    certListHZ.Remove(cert);
                }
            }
            X509Certificate2Collection ret = certListZTXZ.Find(
                    X509FindType.FindByCertificatePolicy,
                    "1.3.6.1.4.1.36305.1.3.1",
                    false);
            X509Certificate2Collection contentHZ = certListHZ.Find(
                    X509FindType.FindByApplicationPolicy,
                    "1.3.6.1.5.5.7.3.2",
                    false);
            ret.AddRange(contentHZ);
            X509Certificate2Collection contentSelect = X509Certificate2UI.SelectFromCollection(
                ret,
                null,
                null,
                X509SelectionFlag.SingleSelection,
                hWnd);
            // A cancelled picker returns an empty collection, which leaves the flags, certCtx and
            // the path box as they were.
            if (contentSelect.Count > 0)
            {
                IsSelCertFromStore = true;
                IsSelCertFromPfx = false;
                selectedCert = contentSelect[0];
                View.tbPfxPath.Text = "证书库证书：" + selectedCert.GetNameInfo(X509NameType.SimpleName, false);
                certCtx = selectedCert;
                OnHiddenPfxPswd(obj);
            }
            store.Close();
        }
        /// <summary>
        /// Shows the password label and gives the password box a height of 21. OnHiddenPfxPswd
        /// hides them again by clearing the label and setting the height to 0, rather than by
        /// changing Visibility.
        /// </summary>
        private void OnDisplayPfxPswd(object obj)
        {
            View.lbPfxPswd.Content = "证书密码";
            View.pbPfxPswd.Height = 21;
        }
        private void OnHiddenPfxPswd(object obj)
        {
            View.lbPfxPswd.Content = "";
            View.pbPfxPswd.Height = 0;
        }
        /// <summary>
        /// Chooses an optional custom signature image. OnExecute accepts an empty path but rejects
        /// a non-empty path that does not exist.
        /// </summary>
        private void OnSelectPic(object obj)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "选择签名自定义图片";
            dlg.Filter = "图片文件(*.png, *.jpg)|*.png;*.jpg|All files (*.*)|*.*";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                string filePath = dlg.FileName;
                View.tbPicPath.Text = filePath;
            }
        }
        /// <summary>
        /// Skips a path that is already queued, comparing lowercase forms, so C:\A\x.pdf and
        /// c:\a\X.PDF count as the same file. Each call scans the whole list, so adding n files to
        /// m rows takes about n×m comparisons.
        /// </summary>
        private void AddFileToList(string filePath)
        {
            List<Task> listTask = signTaskList.ToList<Task>();
            foreach (Task taskTmp in listTask)
            {
                if (string.Equals(taskTmp.FilePath.ToLower(), filePath.ToLower()))
                {
                    return;
                }
            }
            Task task = new Task();
            task.FilePath = filePath;
            task.State = State.STR_WAITING;
            signTaskList.Add(task);
        }
        /// <summary>
        /// Each picked file goes through AddFileToList, so repeated picks of the same file queue it
        /// only once.
        /// </summary>
        public void OnAdd(object obj)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "选择PDF文件";
            dlg.Filter = "PDF文件(*.pdf)|*.pdf|All files (*.*)|*.*";
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                foreach (string filepath in dlg.FileNames)
                {
                    AddFileToList(filepath);
                }
            }
        }
        /// <summary>
        /// Recursive *.pdf collection like the other groups, but through AddFileToList, so files
        /// already queued are skipped.
        /// </summary>
        private void OnAddFolder(object obj)
        {
            try
            {
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.Description = "请选择文件路径";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string sourcePath = dlg.SelectedPath;
                    if (Directory.GetParent(sourcePath) == null)
                        return;
                    string[] fileNames = Directory.GetFiles(sourcePath, "*.pdf", SearchOption.AllDirectories);
                    foreach (string filepath in fileNames)
                    {
                        AddFileToList(filepath);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("无法读取文件夹：" + ex.Message);
            }
        }
        /// <summary>
        /// Validates in a fixed order: certificate chosen, then the PFX file, password and load,
        /// then the picture path, then the empty fields, and finally the numeric ranges after
        /// parsing. The first failure writes its message into row 0.
        /// </summary>
        public void OnExecute(object obj)
        {
            if (View.dgSignTask.Items.Count < 1)
                return;
            // && binds tighter than ||, so this check fails when neither source flag is set, or
            // when the path box is empty.
            if (!IsSelCertFromPfx && !IsSelCertFromStore || View.tbPfxPath.Text.CompareTo("") == 0)
            {
                signTaskList[0].State = "证书 不能为空！";
                return;
            }
            if (IsSelCertFromPfx)
            {
                if (!File.Exists(View.tbPfxPath.Text))
                {
                    signTaskList[0].State = "证书 路径错误！";
                    return;
                }
                if (View.pbPfxPswd.Password.CompareTo("") == 0)
                {
                    signTaskList[0].State = "密码 不能为空！";
                    return;
                }
                try
                {
                    // Loading the PFX with the password serves as the password check. Any
                    // exception from the constructor, not only a wrong password, shows the
                    // password-error message. A successful load replaces any earlier store pick
                    // held in certCtx.
                    certCtx = new X509Certificate2(View.tbPfxPath.Text, View.pbPfxPswd.Password);
                }
                catch (System.Exception)
                {
                    signTaskList[0].State = "密码错误！";
                    return;
                }
            }
            // An empty picture path means no custom image and is allowed; a non-empty path must
            // name an existing file.
            if (!File.Exists(View.tbPicPath.Text) && View.tbPicPath.Text.CompareTo("") != 0)
            {
                signTaskList[0].State = "图片 路径错误！";
                return;
            }
            if (View.tbPageNum.Text.CompareTo("") == 0)
            {
                signTaskList[0].State = "页码 不能为空！";
                return;
            }
            // Only emptiness is tested here. Text such as "abc" passes this check, fails in
            // int.Parse below and gets the generic input message from the catch.
            if (View.tbX0.Text.CompareTo("") == 0 || View.tbY0.Text.CompareTo("") == 0 || View.tbX1.Text.CompareTo("") == 0 || View.tbY1.Text.CompareTo("") == 0)
            {
                signTaskList[0].State = "X、Y、宽、高 都不能为空！";
                return;
            }

            // The controls are disabled inside the try, so the catch can restore them whenever
            // parsing or a range check fails after they were turned off.
            try
            {
                MainWindow.log.Info("执行签名");
                View.btAdd.IsEnabled = false;
                View.btAddFolder.IsEnabled = false;
                View.btDel.IsEnabled = false;
                View.dgSignTask.IsEnabled = false;
                View.btExe.IsEnabled = false;
                foreach (Task obj1 in signTaskList)
                {
                    obj1.State = State.STR_WAITING;
                }

                SigTaskParam param = new SigTaskParam();
                param.taskList = signTaskList;
                param.xcert = certCtx;
                param.picPath = View.tbPicPath.Text;
                param.logoPath = "";
                param.isReplaceSrcFile = View.rbReplaceFile.IsChecked.Value;
                param.postfix = View.tbSignPostfix.Text;
                param.isReplacePostfixFile = View.cbReplacePostfixFile.IsChecked.Value;
                param.reason = View.tbSignReason.Text;
                param.location = View.tbSignLocation.Text;
                param.contact = View.tbSignContact.Text;
                // A FormatException or OverflowException from any of these parses goes to the
                // catch and shows the generic message.
                param.pageNum = int.Parse(View.tbPageNum.Text);
                param.x0 = int.Parse(View.tbX0.Text);
                param.y0 = int.Parse(View.tbY0.Text);
                param.x1 = int.Parse(View.tbX1.Text);
                param.y1 = int.Parse(View.tbY1.Text);
                // visible is true when the cbVisible box is checked.
                param.visible = View.cbVisible.IsChecked.Value;
                // Range rules: page at least 1, origin not negative, width at least 100 and height
                // at least 50. For example, x0=100, y0=50, x1=200 and y1=80 pass, and the worker
                // signs the box from (100,50) to (300,130).
                if (param.pageNum < 1)
                {
                    signTaskList[0].State = "请检查页码！";
                    // LogicException marks a failure whose specific message has already been
                    // written, so the catch does not overwrite it with the generic one.
                    throw new LogicException();
                }
                if (param.x0 < 0 || param.y0 < 0)
                {
                    signTaskList[0].State = "请检查坐标！";
                    throw new LogicException();
                }
                if (param.x1 < 100)
                {
                    signTaskList[0].State = "宽度 必须大于等于100！";
                    throw new LogicException();
                }
                if (param.y1 < 50)
                {
                    signTaskList[0].State = "高度 必须大于等于50！";
                    throw new LogicException();
                }

                Thread task_thread = new Thread(new ParameterizedThreadStart(ExecuteThread));
                task_thread.Start(param);
            }
            catch (System.Exception ex)
            {
                // Any other exception gets the generic input message. Either way the group's
                // controls are restored and no thread is started.
                if (!(ex is LogicException))
                {
                    signTaskList[0].State = "请检查输入信息！";
                }
                View.btAdd.IsEnabled = true;
                View.btAddFolder.IsEnabled = true;
                View.btDel.IsEnabled = true;
                View.dgSignTask.IsEnabled = true;
                View.btExe.IsEnabled = true;
            }
        }
        /// <summary>
        /// The selection is copied before removal, as in the other remove handlers.
        /// </summary>
        public void OnRemove(object obj)
        {
            List<Task> dels = new List<Task>();
            foreach (var task in View.dgSignTask.SelectedItems)
            {
                Task t = (Task)task;
                dels.Add(t);
            }
            foreach (Task del in dels)
            {
                signTaskList.Remove(del);
            }
        }
        #endregion

        #region 时间戳
        /// <summary>
        /// Backing list for the timestamp grid. The worker receives this same instance through
        /// TsaTaskParam.taskList.
        /// </summary>
        private ObservableCollection<Task> tsaTaskList;
        public ObservableCollection<Task> TsaTaskList
        {
            get { return tsaTaskList; }
            set
            {
                if (tsaTaskList != value)
                {
                    tsaTaskList = value;
                    OnPropertyChanged("TsaTaskList");
                }
            }
        }

        public ICommand AddTsaCmd { get; set; }
        public ICommand AddFolderTsaCmd { get; set; }
        public ICommand RemoveTsaCmd { get; set; }
        public ICommand ExeTsaCmd { get; set; }
        /// <summary>
        /// Adds picked files to the timestamp list with no duplicate check.
        /// </summary>
        public void OnAddTsa(object obj)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "选择PDF文件";
            dlg.Filter = "PDF文件(*.pdf)|*.pdf|All files (*.*)|*.*";
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                foreach (string filepath in dlg.FileNames)
                {
                    Task task = new Task();
                    task.FilePath = filepath;
                    task.State = State.STR_WAITING;
                    tsaTaskList.Add(task);
                }
            }
        }

        /// <summary>
        /// Same recursive folder collection and drive-root skip as the other groups, filling the
        /// timestamp list.
        /// </summary>
        private void OnAddFolderTsa(object obj)
        {
            try
            {
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.Description = "请选择文件路径";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string sourcePath = dlg.SelectedPath;
                    if (Directory.GetParent(sourcePath) == null)
                        return;
                    string[] fileNames = Directory.GetFiles(sourcePath, "*.pdf", SearchOption.AllDirectories);
                    foreach (string filepath in fileNames)
                    {
                        Task task = new Task();
                        task.FilePath = filepath;
                        task.State = State.STR_WAITING;
                        tsaTaskList.Add(task);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("无法读取文件夹：" + ex.Message);
            }
        }
        /// <summary>
        /// Timestamping has no inputs of its own beyond the postfix and the shared output settings.
        /// After the empty-list check it goes straight to locking the controls and starting
        /// ExecuteThread.
        /// </summary>
        public void OnExeTsa(object obj)
        {
            if (View.dgTsaTask.Items.Count < 1)
                return;
            try
            {
                MainWindow.log.Info("附加时间戳");
                View.btTsaAdd.IsEnabled = false;
                View.btTsaAddFolder.IsEnabled = false;
                View.btTsaDel.IsEnabled = false;
                View.dgTsaTask.IsEnabled = false;
                View.btTsaExe.IsEnabled = false;
                foreach (Task obj1 in tsaTaskList)
                {
                    obj1.State = State.STR_WAITING;
                }

                // Only the base TaskParam fields are filled; the page and box fields keep their
                // default value of 0.
                TsaTaskParam param = new TsaTaskParam();
                param.taskList = tsaTaskList;
                param.isReplaceSrcFile = View.rbReplaceFile.IsChecked.Value;
                param.postfix = View.tbTsaPostfix.Text;
                param.isReplacePostfixFile = View.cbReplacePostfixFile.IsChecked.Value;
                
                Thread task_thread = new Thread(new ParameterizedThreadStart(ExecuteThread));
                task_thread.Start(param);
            }
            catch (System.Exception ex)
            {
                // Same recovery as in OnExecute: the controls are restored, and the generic
                // message is written unless the exception is a LogicException.
                if (!(ex is LogicException))
                {
                    tsaTaskList[0].State = "请检查输入信息！";
                }
                View.btTsaAdd.IsEnabled = true;
                View.btTsaAddFolder.IsEnabled = true;
                View.btTsaDel.IsEnabled = true;
                View.dgTsaTask.IsEnabled = true;
                View.btTsaExe.IsEnabled = true;
            }
        }
        public void OnRemoveTsa(object obj)
        {
            List<Task> dels = new List<Task>();
            foreach (var task in View.dgTsaTask.SelectedItems)
            {
                Task t = (Task)task;
                dels.Add(t);
            }
            foreach (Task del in dels)
            {
                tsaTaskList.Remove(del);
            }
        }
        #endregion
        
        /// <summary>
        /// Seeds each list from TestData and wires every command. View is not set here, and every
        /// handler reads View, so View must be assigned before any command can run.
        /// </summary>
        public ViewMode()
        {
            #region 普通签名
            // This assignment goes through the property and raises PropertyChanged.
            // ModelPropertyChanged is subscribed only at the end of the constructor, so none of
            // these initial assignments reach it.
            SignTaskList = new ObservableCollection<Task>(TestData.GetSignData());
            SelectPfxCmd = new DelegateCommand<object>(OnSelectPfx, arg => { return true; });
            SelectStorePfxCmd = new DelegateCommand<object>(OnSelectStorePfx, arg => { return true; });
            SelectPicCmd = new DelegateCommand<object>(OnSelectPic, arg => { return true; });
            AddCmd = new DelegateCommand<object>(OnAdd, arg => { return true; });
            AddFolderCmd = new DelegateCommand<object>(OnAddFolder, arg => { return true; });
            RemoveCmd = new DelegateCommand<object>(OnRemove, arg => { return true; });
            ExeCmd = new DelegateCommand<object>(OnExecute, arg => { return true; });
            #endregion
            #region 在线签名
            SignOlTaskList = new ObservableCollection<Task>(TestData.GetOlSignData());
            AddOlCmd = new DelegateCommand<object>(OnAddOl, arg => { return true; });
            AddFolderOlCmd = new DelegateCommand<object>(OnAddFolderOl, arg => { return true; });
            RemoveOlCmd = new DelegateCommand<object>(OnRemoveOl, arg => { return true; });
            ExeOlCmd = new DelegateCommand<object>(OnExecuteOl, arg => { return true; });
            #endregion
            #region 加密
            EncryTaskList = new ObservableCollection<Task>(TestData.GetEncryData());
            SelectCerCmd = new DelegateCommand<object>(OnSelectCer, arg => { return true; });
            AddEncryCmd = new DelegateCommand<object>(OnEncryAdd, arg => { return true; });
            AddFolderEncryCmd = new DelegateCommand<object>(OnEncryAddFolder, arg => { return true; });
            RemoveEncryCmd = new DelegateCommand<object>(OnEncryRemove, arg => { return true; });
            ExeEncryCmd = new DelegateCommand<object>(OnExeEncry, arg => { return true; });
            #endregion
            #region 解密
            DecryTaskList = new ObservableCollection<Task>(TestData.GetDecryData());
            DecrySelectPfxCmd = new DelegateCommand<object>(OnDecrySelectPfx, arg => { return true; });
            DecrySelectStorePfxCmd = new DelegateCommand<object>(OnDecrySelectStorePfx, arg => { return true; });
            AddDecryCmd = new DelegateCommand<object>(OnAddDecry, arg => { return true; });
            AddFolderDecryCmd = new DelegateCommand<object>(OnAddFolderDecry, arg => { return true; });
            RemoveDecryCmd = new DelegateCommand<object>(OnRemoveDecry, arg => { return true; });
            ExeDecryCmd = new DelegateCommand<object>(OnExeDecry, arg => { return true; });
            #endregion
            #region 时间戳
            TsaTaskList = new ObservableCollection<Task>(TestData.GetTsaData());
            AddTsaCmd = new DelegateCommand<object>(OnAddTsa, arg => { return true; });
            AddFolderTsaCmd = new DelegateCommand<object>(OnAddFolderTsa, arg => { return true; });
            RemoveTsaCmd = new DelegateCommand<object>(OnRemoveTsa, arg => { return true; });
            ExeTsaCmd = new DelegateCommand<object>(OnExeTsa, arg => { return true; });
            #endregion
            // Subscribed last, so only changes made after construction reach ModelPropertyChanged.
            this.PropertyChanged += new PropertyChangedEventHandler(ModelPropertyChanged);
        }

        /// <summary>
        /// Receives this object's own PropertyChanged notifications and switches on the property
        /// name.
        /// </summary>
        void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsPassed":
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// The MainWindow whose named controls every handler reads and writes directly. Its
        /// Dispatcher is also what the worker threads use to call back onto the UI thread.
        /// </summary>
        public MainWindow View { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local variable first, so an unsubscribe on another thread
        /// between the null test and the call cannot leave a null to invoke.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Deletes filePath unless msg contains one of three State error markers, in which case the
        /// file is left in place. For example, a message containing State.STR_ERR_OUTPUTOPENED
        /// keeps the file.
        /// </summary>
        private void DeleteFileByException(string msg, string filePath)
        {
            if ((msg.IndexOf(State.STR_ERR_UNCONNTSA) >= 0) ||
                (msg.IndexOf(State.STR_ERR_OUTPUTOPENED) >= 0) ||
                (msg.IndexOf(State.STR_ERR_ENCRYPTED_EDITCOPY) >= 0))
            {
            }
            else
            {
                File.Delete(filePath);
            }

        }

        /// <summary>
        /// Base for every parameter object ExecuteThread accepts. It carries the shared task list
        /// and the output-naming settings, and the runtime subclass selects which operation runs.
        /// </summary>
        public class TaskParam{
            public ObservableCollection<Task> taskList;
            public bool isReplaceSrcFile;
            public bool isReplacePostfixFile;
            public string postfix;
        }
        /// <summary>
        /// Decryption adds the PFX path and password, which DecryptPdf receives for every file.
        /// </summary>
        public class DecryTaskParam : TaskParam{
            public string pfxPswd;
            public string pfxPath;
            public bool isAES128;
        }
        /// <summary>
        /// Encryption adds the certificate path and the AES choice that selects the mode number.
        /// </summary>
        public class EncryTaskParam : TaskParam{
            public string cerPath;
            public bool isAES128;
        }
        /// <summary>
        /// Timestamping adds page and box fields on top of the shared settings.
        /// </summary>
        public class TsaTaskParam : TaskParam{
            public int pageNum;
            public int x0;
            public int y0;
            public int x1;
            public int y1;
        }
        /// <summary>
        /// Signature matching View.enableAction, so the method can be wrapped for
        /// Dispatcher.Invoke.
        /// </summary>
        private delegate void DelegateEnableAction();
        /// <summary>
        /// Static, so the flag is shared across instances. It is set while an ExecuteThread run is
        /// in progress; ExecuteOlThread does not touch it.
        /// </summary>
        public static bool IsExecuting = false;
        /// <summary>
        /// Worker loop for signing, encryption, decryption and timestamping. For each row it
        /// computes a destination, runs the operation into a new temp file, copies that over the
        /// destination on success and sets the row's State. A failure affects only its own row, and
        /// the loop moves on to the next file.
        /// </summary>
        private void ExecuteThread(object obj)
        {
            IsExecuting = true;
            TaskParam taskParam = (TaskParam)obj;
            ObservableCollection<Task> taskList = taskParam.taskList;
            for (int i = 0; i < taskList.Count; i++)
            {
                // The stop flag is checked only before each file. A file already being processed
                // finishes, and the rows after it keep their waiting state.
                if (MainWindow.IsStop)
                    break;

                taskList[i].State = State.STR_PROCESSING;
                string srcFile = taskList[i].FilePath;
                
                // Each file gets a new temp name, which never names a source or a destination,
                // even when the source lies in the temp folder.
                string tmpFile = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString("N") + ".pdf";
                // dstFile is the source itself in replace mode, or a postfixed name in the same
                // folder otherwise.
                string dstFile;
                if (taskParam.isReplaceSrcFile)
                {
                    dstFile = srcFile;
                }
                else{
                    // Postfix naming inserts the postfix before the extension. For example,
                    // C:\a\doc.pdf with postfix "signed" gives doc.signed.pdf, written to a new temp
                    // name first and then beside the source as C:\a\doc.signed.pdf.
                    string dstFileName = System.IO.Path.GetFileNameWithoutExtension(srcFile) + "." + taskParam.postfix + System.IO.Path.GetExtension(srcFile);
                    dstFile = System.IO.Path.GetDirectoryName(srcFile) + "\\" + dstFileName;
                }
                try
                {
                    bool resExecute = true;
                    // Each parameter class derives directly from TaskParam, so at most one of
                    // these type tests matches. A plain TaskParam falls through to the last branch
                    // and is counted as a failure.
                    if (obj is SigTaskParam){
                        SigTaskParam param = (SigTaskParam)obj;
                        // Reason, location and contact are set for srcFile just before
                        // PdfSignFileUseItext is called for the same file.
                        MainWindow.pdfSignCom.PdfSetSigPlusInfo(srcFile, param.reason, param.location, param.contact);
                        // The box corners passed are (x0, y0) and (x0 + width, y0 + height), built
                        // from the width and height fields.
                        if (!MainWindow.pdfSignCom.PdfSignFileUseItext(srcFile, tmpFile, param.xcert, param.pageNum, 
                                param.x0, param.y0, param.x0 + param.x1, param.y0 + param.y1, param.picPath, param.logoPath, param.visible))
                        {
                            MainWindow.log.ErrorFormat("签名失败：srcfile: {0}, dstfile: {1}, pfxfile: {2}, state msg: {3}", srcFile, dstFile, param.xcert.SerialNumber, MainWindow.pdfSignCom.GetStateMsg());
                            resExecute = false;
                        }
                        else
                        {
                            // 记录行为
                            lock (MainWindow.dicUserActionInfo) MainWindow.dicUserActionInfo["signFile"] += 1;
                        }
                    }
                    else if (obj is EncryTaskParam)
                    {
                        EncryTaskParam param = (EncryTaskParam)obj;
                        // Mode 2 is used when isAES128 is set and 3 otherwise; the number is
                        // passed to EncryptPdf unchanged.
                        int encryMode = 2;
                        if (!param.isAES128)
                        {
                            encryMode = 3;
                        }
                        if (!MainWindow.pdfSignCom.EncryptPdf(srcFile, tmpFile, param.cerPath, encryMode))
                        {
                            MainWindow.log.ErrorFormat("加密失败：srcfile: {0}, dstfile: {1}, cerfile: {2}, state msg: {3}", srcFile, dstFile, param.cerPath, MainWindow.pdfSignCom.GetStateMsg());
                            resExecute = false;
                        }
                    }
                    else if (obj is DecryTaskParam)
                    {
                        DecryTaskParam param = (DecryTaskParam)obj;
                        if (!MainWindow.pdfSignCom.DecryptPdf(srcFile, tmpFile, param.pfxPath, param.pfxPswd))
                        {
                            MainWindow.log.ErrorFormat("解密失败：srcfile: {0}, dstfile: {1}, pfxfile: {2}, state msg: {3}", srcFile, dstFile, param.pfxPath, MainWindow.pdfSignCom.GetStateMsg());
                            resExecute = false;
                        }
                        
                    }
                    else if (obj is TsaTaskParam)
                    {
                        // Timestamping takes only the source and temp paths. The page and box
                        // fields of TsaTaskParam are not passed.
                        if (!MainWindow.pdfSignCom.PdfAppendTsa(srcFile, tmpFile))
                        {
                            MainWindow.log.ErrorFormat("附加时间戳失败：srcfile: {0}, dstfile: {1}, state msg: {2}", srcFile, dstFile, MainWindow.pdfSignCom.GetStateMsg());
                            resExecute = false;
                        }
                    }
                    else{
                        // An unrecognised parameter type produces no output, and the row takes
                        // whatever message GetStateMsg returns.
                        resExecute = false;
                    }
                    // Output is written to tmpFile first and only copied over dstFile when the
                    // operation reports success, so a failed file never touches the destination.
                    // The copy overwrites the source when replacing it, and an existing postfix
                    // file when allowed, so the old file stays until the copy succeeds. Otherwise
                    // File.Copy throws if dstFile exists, and the catch below records the
                    // exception as the row's state.
                    if (resExecute)
                    {
                        File.Copy(tmpFile, dstFile, taskParam.isReplaceSrcFile || taskParam.isReplacePostfixFile);
                        File.Delete(tmpFile);
                        taskList[i].State = State.STR_SUCCEED;
                    }
                    else
                    {
                        // The error text is the last state message from MainWindow.pdfSignCom. A
                        // message starting with STR_ERR_UNKNOWN (IndexOf returns 0) is replaced by
                        // STR_ERR_UNKNOWN_CONTACT; any other message is shown as it is.
                        string strErrMsg = MainWindow.pdfSignCom.GetStateMsg();
                        if (strErrMsg.IndexOf(State.STR_ERR_UNKNOWN) == 0)
                        {
                            taskList[i].State = State.STR_ERR_UNKNOWN_CONTACT;
                        }
                        else{
                            taskList[i].State = MainWindow.pdfSignCom.GetStateMsg();
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Exceptions from the operation or from the copy are logged with both paths,
                    // then turned into a row message by State.ExceptionToStateMsg.
                    MainWindow.log.ErrorFormat("执行失败：srcfile: {0}, dstfile: {1}, exception: {2}", srcFile, dstFile, ex.Message);
                    taskList[i].State = State.ExceptionToStateMsg(ex);
                }
            }
            // The flag is cleared after the loop, whether it ran to the end or stopped at IsStop.
            IsExecuting = false;
            // Invoke blocks the worker until enableAction has run on the UI thread at idle
            // priority, so the thread ends only after that call returns.
            View.Dispatcher.Invoke(DispatcherPriority.SystemIdle, new DelegateEnableAction(View.enableAction));
        }
    }
}
