/*
 * Rewrites three values in the application settings section of a named config file next to the
 * running assembly, then saves it. The inputs are trimmed first, so a null argument throws there.
 * Settings that are not found are skipped rather than created, and the file is saved with every
 * value written out.
 */
using System;
using System.Configuration;

namespace BravaTia.Server.Utils
{
    public class AppConfigHelper
    {
        public static void ChangePortAndServerInConfigFile( string server, string port, string secured )
        {
            server = server.Trim();
            port = port.Trim();
            secured = secured.Trim();

            // Get the application configuration file.
            System.Configuration.ExeConfigurationFileMap fileMap =
                new System.Configuration.ExeConfigurationFileMap();

            // CodeBase is a URI; LocalPath turns it into a file path, so the config is found next
            // to the assembly whatever the current directory is.
            var localPath = new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            var appConfigPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(localPath), "NorviTro.exe.config");

            fileMap.ExeConfigFilename = appConfigPath;

            System.Configuration.Configuration config =
          System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(
            fileMap, System.Configuration.ConfigurationUserLevel.None);

            // Assumes that the applicationSettings group and this section exist; if either is
            // missing, a null reference follows.
            System.Configuration.ClientSettingsSection clientSetting =
                (ClientSettingsSection)config.GetSectionGroup("applicationSettings").Sections.Get("BravaTia.Server.Properties.Settings");

            SettingElement element = clientSetting.Settings.Get("seltano");
            if (element != null)
            {
                clientSetting.Settings.Remove(element);
                // The setting's value is stored as the inner text of the element's XML value node.
                element.Value.ValueXml.InnerText = server;
                clientSetting.Settings.Add(element);
            }

            element = clientSetting.Settings.Get("bravatia_port");
            if (element != null)
            {
                clientSetting.Settings.Remove(element);
                element.Value.ValueXml.InnerText = port;
                clientSetting.Settings.Add(element);
            }

            element = clientSetting.Settings.Get("seltano_secured_connection");
            if (element != null)
            {
                clientSetting.Settings.Remove(element);
                element.Value.ValueXml.InnerText = secured;
                clientSetting.Settings.Add(element);
            }

            // save the changes
            config.Save(ConfigurationSaveMode.Full);

        }
    }
}
