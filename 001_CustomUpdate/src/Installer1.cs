/*
 * Finishes an installation by rewriting configuration files under the folder passed as the
 * installer's configPath parameter. Install runs five steps in a fixed order: it edits the
 * server's application settings and encrypts that section, writes a one-line file naming the
 * EasyAdmin folder into two trust folders, writes a web-server config file, points the logging
 * config at a log file, and swaps "localhost" for this machine's host name in the EasyAdmin
 * connection URLs. Every step builds its file paths by string concatenation onto the same root.
 * All steps except the settings edit catch and discard their own exceptions.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.Xml;
using System.Net;

namespace CustomUpdate
{
    /// <summary>
    /// RunInstaller(true) lets the installer tooling find this class and call Install during setup.
    /// </summary>
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        private IContainer components;

        public Installer1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Nothing beyond the base install happens when configPath is missing. The settings file is
        /// edited first and is the only step whose errors are not caught, so a failure there stops
        /// the later steps.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            if (Context.Parameters["configPath"] != null)
            {
                string path = Context.Parameters["configPath"];
                UpdateConfigFile(path);
                // No separator is added, so with "C:\App\" the recorded directory is
                // "C:\App\EasyAdmin", with no trailing backslash.
                CreateTrustedPathEntry(path + "EasyAdmin");
                CreateWebServerConfigFile(path);
                UpdateLogPath(path);
                UpdateEasyAdminConfig(path);
            }
        }	
        # region Private Methods
		
        private void UpdateConfigFile(string path)
        {
            // Path is joined by plain concatenation, so configPath must end with a backslash:
            // "C:\App\" gives "C:\App\bin\QuadeVex.BravaTia.Server.exe.config".
            string configfilename = path + "bin\\QuadeVex.BravaTia.Server.exe.config";

            ExeConfigurationFileMap exeConfigurationFileMap = new ExeConfigurationFileMap();
            exeConfigurationFileMap.ExeConfigFilename = configfilename;

            // ConfigurationUserLevel.None opens the machine-level file named in the map, not a
            // per-user file.
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(exeConfigurationFileMap, ConfigurationUserLevel.None);
            ConfigurationSectionGroup appSection = config.GetSectionGroup("applicationSettings");

            // Both lookups assume the group and section exist; if either is missing, the next
            // dereference throws out of Install.
            ClientSettingsSection settings = (ClientSettingsSection)appSection.Sections.Get("QuadeVex.BravaTia.Server.Properties.Settings");

            //Get elements and remove them
            SettingElement send_email_alerts = settings.Settings.Get("send_email_alerts");
            // Each lookup returns null when the key is absent, and each block below then skips
            // that key, so no new settings are added.
            SettingElement maintain_lm_independently = settings.Settings.Get("maintain_lm_independently");
            SettingElement logger_config_file = settings.Settings.Get("logger_config_file");
            SettingElement products_xml_file_location = settings.Settings.Get("products_xml_file_location");
            SettingElement default_idle_timeout_in_minutes =  settings.Settings.Get("default_idle_timeout_in_minutes");
            SettingElement email_from = settings.Settings.Get("email_from");
            SettingElement email_recipient = settings.Settings.Get("email_recipient");
            SettingElement email_user =  settings.Settings.Get("email_user");
            SettingElement email_password = settings.Settings.Get("email_password");
            SettingElement email_server = settings.Settings.Get("email_server");
            SettingElement email_port = settings.Settings.Get("email_port");
            SettingElement email_useSSL = settings.Settings.Get("email_useSSL");
            SettingElement lm_path = settings.Settings.Get("lm_path");
            SettingElement db_location = settings.Settings.Get("db_location");
            SettingElement bravatia_demo_version = settings.Settings.Get("bravatia_demo_version");
            

            if (lm_path != null)
            {
                // Each edit takes the element out of the collection, replaces the inner text of
                // its serialized XML value, and adds the same element back under the same name.
                settings.Settings.Remove(lm_path);
                // Path-based settings hang off the install root, e.g. "C:\App\" gives "C:\App\LM"
                // here and "C:\App\db\BRAVATIA_DB.GDB" for db_location.
                lm_path.Value.ValueXml.InnerText = path + "LM";
                settings.Settings.Add(lm_path);
            }

            if (send_email_alerts != null)
            {
                settings.Settings.Remove(send_email_alerts);
                // Flag settings are written as the strings "False" or "15", because the value is
                // stored as raw XML text.
                send_email_alerts.Value.ValueXml.InnerText = "False";
                settings.Settings.Add(send_email_alerts);
            }

            if (maintain_lm_independently != null)
            {
                settings.Settings.Remove(maintain_lm_independently);
                maintain_lm_independently.Value.ValueXml.InnerText = "False";
                settings.Settings.Add(maintain_lm_independently);
            }
            if (logger_config_file != null)
            {
                settings.Settings.Remove(logger_config_file);
                logger_config_file.Value.ValueXml.InnerText = path + "Server_Config\\log4netConfig.xml";
                settings.Settings.Add(logger_config_file);
            }

            if (db_location != null)
            {
                settings.Settings.Remove(db_location);
                db_location.Value.ValueXml.InnerText = path + "db\\BRAVATIA_DB.GDB";
                settings.Settings.Add(db_location);
            }
            if (products_xml_file_location != null)
            {
                settings.Settings.Remove(products_xml_file_location);
                products_xml_file_location.Value.ValueXml.InnerText = path + "Server_Config\\Products.xml";
                settings.Settings.Add(products_xml_file_location);
            }

            if (default_idle_timeout_in_minutes != null)
            {
                settings.Settings.Remove(default_idle_timeout_in_minutes);
                default_idle_timeout_in_minutes.Value.ValueXml.InnerText = "15";
                settings.Settings.Add(default_idle_timeout_in_minutes);
            }

            if (email_server != null)
            {
                settings.Settings.Remove(email_server);
                email_server.Value.ValueXml.InnerText = "smtp.mailhost.example";
                settings.Settings.Add(email_server);
            }

            if (email_port != null)
            {
                settings.Settings.Remove(email_port);
                email_port.Value.ValueXml.InnerText = "25";
                settings.Settings.Add(email_port);
            }

            if (email_useSSL != null)
            {
                settings.Settings.Remove(email_useSSL);
                email_useSSL.Value.ValueXml.InnerText = "False";
                settings.Settings.Add(email_useSSL);
            }

            if (email_from != null)
            {
                settings.Settings.Remove(email_from);
                email_from.Value.ValueXml.InnerText = "alerts@mailhost.example";
                settings.Settings.Add(email_from);
            }

            if (email_recipient != null)
            {
                settings.Settings.Remove(email_recipient);
                email_recipient.Value.ValueXml.InnerText = "***@***.***";
                settings.Settings.Add(email_recipient);
            }

            if (email_user != null)
            {
                settings.Settings.Remove(email_user);
                email_user.Value.ValueXml.InnerText = "user@mailhost.example";
                settings.Settings.Add(email_user);
            }

            if (email_password != null)
            {
                settings.Settings.Remove(email_password);
                email_password.Value.ValueXml.InnerText = "***"; 
                settings.Settings.Add(email_password);
            }

            if (bravatia_demo_version != null)
            {
                settings.Settings.Remove(bravatia_demo_version);
                bravatia_demo_version.Value.ValueXml.InnerText = "False";
                settings.Settings.Add(bravatia_demo_version);
            }

            // The check means a second run leaves an already-encrypted section as it is instead of
            // encrypting it again. ProtectSection with the RSA provider marks the section for
            // encryption when it is saved.
            if (!settings.SectionInformation.IsProtected)
            {
                settings.SectionInformation.ProtectSection("RsaProtectedConfigurationProvider");
            }

            // Full mode writes every property of the configuration, including inherited ones, not
            // just the changed values.
            config.Save(ConfigurationSaveMode.Full);
        }

        /// <summary>
        /// The same one-line file goes to two places, a folder under the system directory and one
        /// under the current user's roaming application data. A failure at the first does not stop
        /// the second, because CreateConfigFile catches its own errors.
        /// </summary>
        private void CreateTrustedPathEntry(string path)
        {
            string systemEnvFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string userRoamingAppDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string filePath = systemEnvFolderPath + "\\Macromed\\Flash\\FlashPlayerTrust";

            CreateConfigFile(filePath, path);

            filePath = userRoamingAppDataFolderPath + "\\Macromedia\\Flash Player\\#Security\\FlashPlayerTrust";
            CreateConfigFile(filePath, path);     
        }

        /// <summary>
        /// Overwrites any existing bravatia.cfg with a single line naming the trusted directory.
        /// Any failure is ignored.
        /// </summary>
        private void CreateConfigFile(string filePath, string trustedDirectory)
        {
            try
            {
                if (!Directory.Exists(filePath)) { Directory.CreateDirectory(filePath); }
                // StreamWriter creates the file or truncates an existing one.
                TextWriter tw = new StreamWriter(filePath + "\\bravatia.cfg");
                tw.WriteLine(trustedDirectory);
                tw.Close();
            }
            catch
            { 
            }
        }

        /// <summary>
        /// filePath must end with a backslash for both the directory join and the document root to
        /// form correct paths.
        /// </summary>
        private void CreateWebServerConfigFile(string filePath)
        {
            try
            {
                if (!Directory.Exists(filePath)) { Directory.CreateDirectory(filePath); }
                // Only filePath itself is created beforehand, not its WebServer subfolder.
                TextWriter tw = new StreamWriter(filePath + "WebServer\\shttpd.conf");
                // Apart from the first line, the output is fixed: index file, port 7015, directory
                // listing on (1), auto start off (0). Keys and values are separated by tabs.
                tw.WriteLine("document_root " + filePath + "EasyAdmin");
                tw.WriteLine("index_files\tbravatia_easy_admin.html");
                tw.WriteLine("listen_ports\t7015");
                tw.WriteLine("list_directories\t1");
                tw.WriteLine("auto_start\t0");
                tw.Close();
            }
            catch
            {
            }
        }

        private void UpdateLogPath(string path)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(path + "Server_Config\\log4netConfig.xml");
                // The XPath returns the first appender "file" element anywhere under
                // configuration/log4net, so only that appender is repointed when several are
                // present.
                XmlNode logger_file_path = doc.SelectSingleNode("//configuration/log4net/appender/file");
                if (logger_file_path != null)
                {
                    XmlAttribute file_path_attribute = logger_file_path.Attributes["value"];
                    // The file is saved only when the element and its value attribute both exist;
                    // otherwise it is left unchanged on disk.
                    if (file_path_attribute != null)
                    {
                        // With "C:\App\" the log file becomes "C:\App\Log\SeltaNo_Logger.txt".
                        file_path_attribute.Value = path + "Log\\SeltaNo_Logger.txt";
                        doc.Save(path + "Server_Config\\log4netConfig.xml");
                    }
                }
            }
            catch
            {
            }
        }

        private void UpdateEasyAdminConfig(string path)
        {
            XmlDocument easyAdminXmlConfigDocument = new XmlDocument();
            try
            {
                easyAdminXmlConfigDocument.Load(path + "EasyAdmin\\config.xml");
                XmlNodeList connectionPropertyNodes = easyAdminXmlConfigDocument.SelectNodes("//config/connection");
                // The document is saved whenever the list is non-null, even if it has no entries
                // or no url attributes.
                if (connectionPropertyNodes != null)
                {
                    for (int i = 0; i < connectionPropertyNodes.Count; i ++)
                    {
                        string hostName = Dns.GetHostName();
                        XmlAttribute urlAttribute = connectionPropertyNodes[i].Attributes["url"];
                        if (urlAttribute != null)
                        {
                            urlAttribute.Value = urlAttribute.Value.Replace("localhost", hostName);
                        }
                    }
                    easyAdminXmlConfigDocument.Save(path + "EasyAdmin\\config.xml");
                }
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Only the container created in InitializeComponent is disposed here; the base installer
        /// disposes the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the component container the constructor needs; Dispose relies on it being set.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
