/*
 * Moves settings between Properties.Settings and the MainWindow controls. LoadConfig fills the
 * sign, online-sign, encrypt, decrypt and timestamp tabs and binds their task grids; Save copies
 * the controls back and persists them. Instances come from GetConfig, and View must be set before
 * either method runs. The password getters return empty strings, and Save writes no password.
 */
using System;

namespace PdfSafeClientGui
{
    public class Config
    {
        public MainWindow View { get; set; }

        /// <summary>
        /// The private constructor forces creation through GetConfig.
        /// </summary>
        private Config()
        {
        }

        public void LoadConfig()
        {

            View.tbPfxPath.Text = GetSignPfx();
            View.pbPfxPswd.Password = GetSignPswd();
            View.tbPicPath.Text = GetSignPic();

            
            String pageNum = "";
            String x0 = "";
            String y0 = "";
            String x1 = "";
            String y1 = "";
            // One stored position fills both the offline and the online (tbOl) sign fields. Save
            // reads only the offline fields, so edits made only in the online fields are not kept.
            GetSignPos(ref pageNum, ref x0, ref y0, ref x1, ref y1);
            View.tbPageNum.Text = pageNum;
            View.tbX0.Text = x0;
            View.tbY0.Text = y0;
            View.tbX1.Text = x1;
            View.tbY1.Text = y1;


            // Grids bind directly to the lists owned by the window's view model, so changes to
            // those lists show without copying.
            View.dgSignTask.ItemsSource = View.ViewModelRef.SignTaskList;

            String userName = "";
            String userPswd = "";
            // Only the user name is filled in; userPswd keeps its empty initial value, so the
            // password box starts blank.
            GetUserAndPswd(ref userName, ref userPswd);
        
            View.tbUserName.Text = userName;
            View.pbUserPswd.Password = userPswd;

            View.tbOlPageNum.Text = pageNum;
            View.tbOlX0.Text = x0;
            View.tbOlY0.Text = y0;
            View.tbOlX1.Text = x1;
            View.tbOlY1.Text = y1;

            View.dgOlSignTask.ItemsSource = View.ViewModelRef.SignOlTaskList;

            View.tbCerPath.Text = GetEncryCer();
            View.dgEncryTask.ItemsSource = View.ViewModelRef.EncryTaskList;

            View.tbDecryPfxPath.Text = GetDecryPfx();
            View.pbDecryPfxPswd.Password = GetDecryPswd();

            
            View.dgDecryTask.ItemsSource = View.ViewModelRef.DecryTaskList;

            
            View.dgTsaTask.ItemsSource = View.ViewModelRef.TsaTaskList;



            // The two radio buttons form a pair, and Save derives the flag from rbReplaceFile
            // alone.
            if (Properties.Settings.Default.IsReplaceSrcFile)
            {
                View.rbReplaceFile.IsChecked = true;
            }
            else
            {
                View.rbAddPostfix.IsChecked = true;
            }
            // 替换原文件时也填入后缀，以免保存时清空
            View.tbSignPostfix.Text = Properties.Settings.Default.SignPostfix.CompareTo("") == 0 ? "已签名" : Properties.Settings.Default.SignPostfix;

            // An empty stored postfix shows the built-in default text instead; a non-empty value
            // is shown unchanged.
            View.tbEncryPostfix.Text = Properties.Settings.Default.EncryPostfix.CompareTo("") == 0 ? "已加密" : Properties.Settings.Default.EncryPostfix;

            View.tbDecryPostfix.Text = Properties.Settings.Default.DecryPostfix.CompareTo("") == 0 ? "已解密" : Properties.Settings.Default.DecryPostfix;

            View.tbTsaPostfix.Text = Properties.Settings.Default.TsaPostfix.CompareTo("") == 0 ? "已附加时间戳" : Properties.Settings.Default.TsaPostfix;

            View.cbReplacePostfixFile.IsChecked = Properties.Settings.Default.IsReplacePostfixFile;


            View.tbSignReason.Text = Properties.Settings.Default.SignReason;
            View.tbSignLocation.Text = Properties.Settings.Default.SignLocation;
            View.tbSignContact.Text = Properties.Settings.Default.SignContact;
            // rb128 or rb256 is always checked here, which keeps rb128.IsChecked from being null
            // when Save calls .Value.
            if (Properties.Settings.Default.IsEncryAlg128)
            {
                View.rb128.IsChecked = true;
            }
            else
            {
                View.rb256.IsChecked = true;
            }
        }

        /// <summary>
        /// Writes every persisted control value back to the settings and saves them. It must follow
        /// LoadConfig, since the nullable IsChecked values are read with .Value.
        /// </summary>
        public void Save()
        {
            
            Properties.Settings.Default.SignPfxPath = View.tbPfxPath.Text;

            Properties.Settings.Default.SignPicPath = View.tbPicPath.Text;

            Properties.Settings.Default.SignPageNum = View.tbPageNum.Text;
            Properties.Settings.Default.SignX0 = View.tbX0.Text;
            Properties.Settings.Default.SignY0 = View.tbY0.Text;
            Properties.Settings.Default.SignX1 = View.tbX1.Text;
            Properties.Settings.Default.SignY1 = View.tbY1.Text;

            Properties.Settings.Default.SignOlUsername = View.tbUserName.Text;

            Properties.Settings.Default.EncryCerPath = View.tbCerPath.Text;

            Properties.Settings.Default.DecryPfxPath = View.tbDecryPfxPath.Text;


            //是否替换原文件
            Properties.Settings.Default.IsReplaceSrcFile = View.rbReplaceFile.IsChecked.Value;

            Properties.Settings.Default.SignPostfix = View.tbSignPostfix.Text;
            Properties.Settings.Default.EncryPostfix = View.tbEncryPostfix.Text;
            Properties.Settings.Default.DecryPostfix = View.tbDecryPostfix.Text;
            Properties.Settings.Default.TsaPostfix = View.tbTsaPostfix.Text;


            //是否替换相同文件
            Properties.Settings.Default.IsReplacePostfixFile = View.cbReplacePostfixFile.IsChecked.Value;


            Properties.Settings.Default.SignReason = View.tbSignReason.Text;
            Properties.Settings.Default.SignLocation = View.tbSignLocation.Text;
            Properties.Settings.Default.SignContact = View.tbSignContact.Text;
            Properties.Settings.Default.IsEncryAlg128 = View.rb128.IsChecked.Value;
           


            // Until this call the assignments above change only the in-memory settings.
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Returns a new instance on every call; nothing is cached or shared.
        /// </summary>
        public static Config GetConfig()
        {

            return new Config();
        }

        public String GetSignPfx()
        {
            return Properties.Settings.Default.SignPfxPath;
        }

        /// <summary>
        /// Always returns an empty string, which matches Save never storing the signing password.
        /// </summary>
        public String GetSignPswd()
        {
            return "";
        }

        public String GetSignPic()
        {
            return Properties.Settings.Default.SignPicPath;
        }

        public void GetSignPos(ref String pageNum, ref String x0, ref String y0, ref String x1, ref String y1)
        {
            pageNum = Properties.Settings.Default.SignPageNum;
            x0 = Properties.Settings.Default.SignX0;
            y0 = Properties.Settings.Default.SignY0;
            x1 = Properties.Settings.Default.SignX1;
            y1 = Properties.Settings.Default.SignY1;
        }

        /// <summary>
        /// Returns a fixed address rather than a value from the settings.
        /// </summary>
        public String GetServerAddr()
        {
            return "https://www.pdftool.example";
        }

        public void GetUserAndPswd(ref String username, ref String pswd)
        {
            username = Properties.Settings.Default.SignOlUsername;

        }

        public String GetEncryCer()
        {
            return Properties.Settings.Default.EncryCerPath;
        }

        public String GetDecryPfx()
        {
            return Properties.Settings.Default.DecryPfxPath;
        }

        /// <summary>
        /// Always returns an empty string, like GetSignPswd.
        /// </summary>
        public String GetDecryPswd()
        {
            return "";
        }
    }
}
