namespace PdfSafeClientGui.Properties
{


    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public Settings()
        {
        }

        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e)
        {
        }

        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e)
        {
        }

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SignPfxPath
        {
            get
            {
                return ((string)(this["SignPfxPath"]));
            }
            set
            {
                this["SignPfxPath"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SignPfxPswd
        {
            get
            {
                return ((string)(this["SignPfxPswd"]));
            }
            set
            {
                this["SignPfxPswd"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SignPicPath
        {
            get
            {
                return ((string)(this["SignPicPath"]));
            }
            set
            {
                this["SignPicPath"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public string SignPageNum
        {
            get
            {
                return ((string)(this["SignPageNum"]));
            }
            set
            {
                this["SignPageNum"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20")]
        public string SignX0
        {
            get
            {
                return ((string)(this["SignX0"]));
            }
            set
            {
                this["SignX0"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20")]
        public string SignY0
        {
            get
            {
                return ((string)(this["SignY0"]));
            }
            set
            {
                this["SignY0"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("200")]
        public string SignX1
        {
            get
            {
                return ((string)(this["SignX1"]));
            }
            set
            {
                this["SignX1"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("80")]
        public string SignY1
        {
            get
            {
                return ((string)(this["SignY1"]));
            }
            set
            {
                this["SignY1"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string EncryCerPath
        {
            get
            {
                return ((string)(this["EncryCerPath"]));
            }
            set
            {
                this["EncryCerPath"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DecryPfxPath
        {
            get
            {
                return ((string)(this["DecryPfxPath"]));
            }
            set
            {
                this["DecryPfxPath"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DecryPfxPswd
        {
            get
            {
                return ((string)(this["DecryPfxPswd"]));
            }
            set
            {
                this["DecryPfxPswd"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SignOlUsername
        {
            get
            {
                return ((string)(this["SignOlUsername"]));
            }
            set
            {
                this["SignOlUsername"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SignOlPswd
        {
            get
            {
                return ((string)(this["SignOlPswd"]));
            }
            set
            {
                this["SignOlPswd"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IsReplaceSrcFile
        {
            get
            {
                return ((bool)(this["IsReplaceSrcFile"]));
            }
            set
            {
                this["IsReplaceSrcFile"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SignPostfix
        {
            get
            {
                return ((string)(this["SignPostfix"]));
            }
            set
            {
                this["SignPostfix"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string EncryPostfix
        {
            get
            {
                return ((string)(this["EncryPostfix"]));
            }
            set
            {
                this["EncryPostfix"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DecryPostfix
        {
            get
            {
                return ((string)(this["DecryPostfix"]));
            }
            set
            {
                this["DecryPostfix"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TsaPostfix
        {
            get
            {
                return ((string)(this["TsaPostfix"]));
            }
            set
            {
                this["TsaPostfix"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SignLocation
        {
            get
            {
                return ((string)(this["SignLocation"]));
            }
            set
            {
                this["SignLocation"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SignReason
        {
            get
            {
                return ((string)(this["SignReason"]));
            }
            set
            {
                this["SignReason"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SignContact
        {
            get
            {
                return ((string)(this["SignContact"]));
            }
            set
            {
                this["SignContact"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool IsEncryAlg128
        {
            get
            {
                return ((bool)(this["IsEncryAlg128"]));
            }
            set
            {
                this["IsEncryAlg128"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool IsReplacePostfixFile
        {
            get
            {
                return ((bool)(this["IsReplacePostfixFile"]));
            }
            set
            {
                this["IsReplacePostfixFile"] = value;
            }
        }
    }
}
