namespace BravaTia.Server.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.8.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool showRestartForm {
            get {
                return ((bool)(this["showRestartForm"]));
            }
            set {
                this["showRestartForm"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("localhost")]
        public string seltano {
            get {
                return ((string)(this["seltano"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7014")]
        public int bravatia_port {
            get {
                return ((int)(this["bravatia_port"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("SeltaNo")]
        public string bravatia_service_name {
            get {
                return ((string)(this["bravatia_service_name"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool seltano_secured_connection {
            get {
                return ((bool)(this["seltano_secured_connection"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <string>businessCategory</string>
  <string>carLicense</string>
  <string>cn</string>
  <string>company</string>
  <string>department</string>
  <string>departmentNumber</string>
  <string>description</string>
  <string>destinationIndicator</string>
  <string>displayName</string>
  <string>division</string>
  <string>employeeNumber</string>
  <string>employeeType</string>
  <string>facsimileTelephoneNumber</string>
  <string>givenName</string>
  <string>homePhone</string>
  <string>homePostalAddress</string>
  <string>initials</string>
  <string>internationaliSDNNumber</string>
  <string>l</string>
  <string>labeledURI</string>
  <string>mail</string>
  <string>manager</string>
  <string>mobile</string>
  <string>o</string>
  <string>ou</string>
  <string>pager</string>
  <string>physicalDeliveryOfficeName</string>
  <string>postalAddress</string>
  <string>postalCode</string>
  <string>postOfficeBox</string>
  <string>preferredDeliveryMethod</string>
  <string>preferredLanguage</string>
  <string>roomNumber</string>
  <string>secretary</string>
  <string>seeAlso</string>
  <string>sn</string>
  <string>st</string>
  <string>street</string>
  <string>telephoneNumber</string>
  <string>title</string>
  <string>uid</string>
  <string>x121Address</string>
</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection ad_ldap_user_properties {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["ad_ldap_user_properties"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <string>businessCategory</string>
  <string>carLicense</string>
  <string>cn</string>
  <string>company</string>
  <string>department</string>
  <string>departmentNumber</string>
  <string>description</string>
  <string>destinationIndicator</string>
  <string>displayName</string>
  <string>division</string>
  <string>employeeNumber</string>
  <string>employeeType</string>
  <string>facsimileTelephoneNumber</string>
  <string>givenName</string>
  <string>homePhone</string>
  <string>homePostalAddress</string>
  <string>initials</string>
  <string>internationaliSDNNumber</string>
  <string>l</string>
  <string>labeledURI</string>
  <string>mail</string>
  <string>manager</string>
  <string>mobile</string>
  <string>o</string>
  <string>ou</string>
  <string>pager</string>
  <string>physicalDeliveryOfficeName</string>
  <string>postalAddress</string>
  <string>postalCode</string>
  <string>postOfficeBox</string>
  <string>preferredLanguage</string>
  <string>roomNumber</string>
  <string>secretary</string>
  <string>seeAlso</string>
  <string>sn</string>
  <string>st</string>
  <string>street</string>
  <string>telephoneNumber</string>
  <string>title</string>
  <string>uid</string>
  <string>x121Address</string>
</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection ed_ldap_user_properties {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["ed_ldap_user_properties"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <string>businessCategory</string>
  <string>carLicense</string>
  <string>cn</string>
  <string>company</string>
  <string>department</string>
  <string>departmentNumber</string>
  <string>description</string>
  <string>destinationIndicator</string>
  <string>displayName</string>
  <string>division</string>
  <string>employeeNumber</string>
  <string>employeeType</string>
  <string>facsimileTelephoneNumber</string>
  <string>givenName</string>
  <string>homePhone</string>
  <string>homePostalAddress</string>
  <string>initials</string>
  <string>internationaliSDNNumber</string>
  <string>l</string>
  <string>labeledURI</string>
  <string>mail</string>
  <string>manager</string>
  <string>mobile</string>
  <string>o</string>
  <string>ou</string>
  <string>pager</string>
  <string>physicalDeliveryOfficeName</string>
  <string>postalAddress</string>
  <string>postalCode</string>
  <string>postOfficeBox</string>
  <string>preferredLanguage</string>
  <string>roomNumber</string>
  <string>secretary</string>
  <string>seeAlso</string>
  <string>sn</string>
  <string>st</string>
  <string>street</string>
  <string>telephoneNumber</string>
  <string>title</string>
  <string>uid</string>
  <string>x121Address</string>
</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection apache_ldap_user_properties {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["apache_ldap_user_properties"]));
            }
        }
    }
}
