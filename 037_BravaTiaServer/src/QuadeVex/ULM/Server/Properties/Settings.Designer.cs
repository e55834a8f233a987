namespace QuadeVex.ULM.Server.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Port on which BravaTia server listens to agents messages. Unless you have collisions" +
            ", leave the default value of 7012")]
        [global::System.Configuration.DefaultSettingValueAttribute("7012")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int port {
            get {
                return ((int)(this["port"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Location of logger configuration file. We recommend to leave the default value")]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\Dev\\BravaTia\\Ver 1.1.0\\SeltaNo\\SeltaNo\\config\\log4netConfig.xml")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string logger_config_file {
            get {
                return ((string)(this["logger_config_file"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Number of queued messages waiting for the server to handle. We recommend a default " +
            "value of 100.")]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int noOfQueuedTcpConnectios {
            get {
                return ((int)(this["noOfQueuedTcpConnectios"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("License manager executable file name.")]
        [global::System.Configuration.DefaultSettingValueAttribute("lmutil.exe")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string lm_fileName {
            get {
                return ((string)(this["lm_fileName"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("License manager executable location.")]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\Program Files\\ESRI\\License\\arcgis9x")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string lm_path {
            get {
                return ((string)(this["lm_path"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("License manager arguments.")]
        [global::System.Configuration.DefaultSettingValueAttribute("lmstat -a -c @127.0.0.1")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string lm_arguments {
            get {
                return ((string)(this["lm_arguments"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Time interval to check license manager status. We recommend a default value of 600" +
            "00 miliseconds (1 minute)")]
        [global::System.Configuration.DefaultSettingValueAttribute("60000")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int license_chek_interval {
            get {
                return ((int)(this["license_chek_interval"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Time period after which, an idle client is a candidate to be released. we recommend" +
            " a value of 20 to 30 minutes.")]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int default_idle_timeout_in_minutes {
            get {
                return ((int)(this["default_idle_timeout_in_minutes"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Time interval to send product data to the server. We recommend a default value of 1" +
            " minute")]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int default_extension_cycle_time_in_minutes {
            get {
                return ((int)(this["default_extension_cycle_time_in_minutes"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Percentage off utilization of licenses after which products will be candidates to" +
            " be released. For example - if you have 50 floating licenses and a default thrash" +
            "hold of 80 percent, clients will be released starting from  usage rate of 40 lice" +
            "nses.")]
        [global::System.Configuration.DefaultSettingValueAttribute("80")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int default_trashhold {
            get {
                return ((int)(this["default_trashhold"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Location of products lookup table. Do not change this value,")]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\Dev\\BravaTia\\Ver 1.1.0\\SeltaNo\\SeltaNo\\config\\Products.xml")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string products_xml_file_location {
            get {
                return ((string)(this["products_xml_file_location"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Indicates wheter projects will override existing project when saved or saved to a" +
            " temporary location.")]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public bool override_existing_project_when_saving {
            get {
                return ((bool)(this["override_existing_project_when_saving"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Temporary location for saved projects that were released by BravaTia")]
        [global::System.Configuration.DefaultSettingValueAttribute("%UserDocuments%\\BravaTiaSavedProjects")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string temp_projects_location {
            get {
                return ((string)(this["temp_projects_location"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Indicates if administrator receives alerts issued by BravaTia by e-mail")]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public bool send_email_alerts {
            get {
                return ((bool)(this["send_email_alerts"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Allows BravaTia to take independent decisions in licenses managements. Such decisio" +
            "ns are, for example, disconnecting unused licenses")]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public bool maintain_lm_independently {
            get {
                return ((bool)(this["maintain_lm_independently"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Adminisrator e-mail account that will send e-mails in cases where  send_email_ale" +
            "rts is set to True.")]
        [global::System.Configuration.DefaultSettingValueAttribute("license.admin@mail.example")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string email_from {
            get {
                return ((string)(this["email_from"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("license.admin")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string email_user {
            get {
                return ((string)(this["email_user"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("YOUR_EMAIL_PASSWORD")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string email_password {
            get {
                return ((string)(this["email_password"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("smtp.gmail.com")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string email_server {
            get {
                return ((string)(this["email_server"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("587")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int email_port {
            get {
                return ((int)(this["email_port"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("license.admin@mail.example")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string email_recipient {
            get {
                return ((string)(this["email_recipient"]));
            }
        }
    }
}
