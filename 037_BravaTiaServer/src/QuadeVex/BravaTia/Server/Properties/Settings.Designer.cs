namespace QuadeVex.BravaTia.Server.Properties {

    /// <summary>The service settings; QuadeVex.BravaTia.Server.exe.config (App.config) holds the values of this machine.</summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool agent_hide_configuration {
            get {
                return ((bool)(this["agent_hide_configuration"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool agent_hide_exit {
            get {
                return ((bool)(this["agent_hide_exit"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool agent_hide_server_status_query {
            get {
                return ((bool)(this["agent_hide_server_status_query"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7015")]
        public int agent_listener_port {
            get {
                return ((int)(this["agent_listener_port"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool agent_listener_secure {
            get {
                return ((bool)(this["agent_listener_secure"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public global::System.Collections.Specialized.StringCollection agent_unreported_software_list {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["agent_unreported_software_list"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int alerts_interval_in_minutes {
            get {
                return ((int)(this["alerts_interval_in_minutes"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool bravatia_demo_version {
            get {
                return ((bool)(this["bravatia_demo_version"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("/var/lib/firebird/3.0/data/quadevex.fdb")]
        public string db_location {
            get {
                return ((string)(this["db_location"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int default_extension_cycle_time_in_minutes {
            get {
                return ((int)(this["default_extension_cycle_time_in_minutes"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int default_idle_timeout_in_minutes {
            get {
                return ((int)(this["default_idle_timeout_in_minutes"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("80")]
        public int default_trashhold {
            get {
                return ((int)(this["default_trashhold"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("bravatia@localhost")]
        public string email_from {
            get {
                return ((string)(this["email_from"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string email_password {
            get {
                return ((string)(this["email_password"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("25")]
        public int email_port {
            get {
                return ((int)(this["email_port"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("license.admin@localhost")]
        public string email_recipient {
            get {
                return ((string)(this["email_recipient"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("127.0.0.1")]
        public string email_server {
            get {
                return ((string)(this["email_server"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool email_useSSL {
            get {
                return ((bool)(this["email_useSSL"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string email_user {
            get {
                return ((string)(this["email_user"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int extension_cpu_rate {
            get {
                return ((int)(this["extension_cpu_rate"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int extension_io_rate {
            get {
                return ((int)(this["extension_io_rate"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60000")]
        public int license_chek_interval {
            get {
                return ((int)(this["license_chek_interval"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("lmutil.exe")]
        public string lm_fileName {
            get {
                return ((string)(this["lm_fileName"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("/opt/lmtools")]
        public string lm_path {
            get {
                return ((string)(this["lm_path"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>27000@127.0.0.1</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection lm_serves_lists {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["lm_serves_lists"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("QuadeVex.BravaTia.Server.exe.config")]
        public string logger_config_file {
            get {
                return ((string)(this["logger_config_file"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool maintain_lm_independently {
            get {
                return ((bool)(this["maintain_lm_independently"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool override_existing_project_when_saving {
            get {
                return ((bool)(this["override_existing_project_when_saving"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Products.xml")]
        public string products_xml_file_location {
            get {
                return ((string)(this["products_xml_file_location"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool send_email_alerts {
            get {
                return ((bool)(this["send_email_alerts"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("%UserDocuments%\\BravaTiaSavedProjects")]
        public string temp_projects_location {
            get {
                return ((string)(this["temp_projects_location"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7014")]
        public int ui_listener_port {
            get {
                return ((int)(this["ui_listener_port"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ui_listener_secure {
            get {
                return ((bool)(this["ui_listener_secure"]));
            }
        }
    }
}
