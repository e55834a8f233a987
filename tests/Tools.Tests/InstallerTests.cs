/*
 * Builds a fake install tree in a scratch folder and runs Installer1.Install with configPath
 * pointing at it. It then reads each patched file back: the server config's protected settings
 * section, the log4net file path, the admin connection URL, a per-user trust file and the web
 * server config.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml.Linq;
using CustomUpdate;
using Xunit;

// 001 Installer1 run as the MSI/installutil host runs it: Context with configPath, then Install.
// Mono's InstallContext keeps a leading '/' in keys, so the parameter is passed without it.
// The backslash joins need MONO_IOMAP=all (Tools.runsettings sets it).
public class InstallerTests
{
    const string Section = "QuadeVex.BravaTia.Server.Properties.Settings";

    [Fact]
    public void PatchesTheServerConfigFiles()
    {
        // The trailing slash lets every later path be built by plain string concatenation.
        var dir = Run.TempDir() + "/";
        foreach (var d in new[] { "bin", "Server_Config", "EasyAdmin", "WebServer" }) Directory.CreateDirectory(dir + d);
        File.Copy(Run.Bin("QuadeVex.BravaTia.Server.exe.config"), dir + "bin/QuadeVex.BravaTia.Server.exe.config"); // the legacy server's own config
        File.WriteAllText(dir + "Server_Config/log4netConfig.xml",
            @"<configuration><log4net><appender><file value=""C:\old\log.txt"" /></appender></log4net></configuration>");
        File.WriteAllText(dir + "EasyAdmin/config.xml", @"<config><connection url=""http://localhost:7015/SeltaNo"" /></config>");

        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir); // per-user Flash trust goes below it
        // InstallContext parses these arguments into its parameters, so the installer reads the
        // scratch folder as the install root.
        var installer = new Installer1 { Context = new InstallContext(null, new[] { "configPath=" + dir }) };
        installer.Install(new Hashtable());

        CryptoConfig.AddAlgorithm(typeof(RijndaelManaged), EncryptedXml.XmlEncAES256Url); // Mono's CryptoConfig lacks it, so reading back fails
        var config = ConfigurationManager.OpenMappedExeConfiguration(
            new ExeConfigurationFileMap { ExeConfigFilename = dir + "bin/QuadeVex.BravaTia.Server.exe.config" }, ConfigurationUserLevel.None);
        // The section is read back through the configuration API, which decrypts the protected
        // section with the AES algorithm registered just above.
        var settings = (ClientSettingsSection)config.GetSectionGroup("applicationSettings").Sections.Get(Section);
        Assert.True(settings.SectionInformation.IsProtected);
        // lm_path and db_location are expected to be the install root plus a suffix, with
        // db_location's backslashes kept as written.
        Assert.Equal(dir + "LM", settings.Settings.Get("lm_path").Value.ValueXml.InnerText);
        Assert.Equal(dir + @"db\BRAVATIA_DB.GDB", settings.Settings.Get("db_location").Value.ValueXml.InnerText);
        // email_server must be readable after decryption but absent from the raw file text, which
        // shows the section was stored encrypted.
        Assert.Equal("smtp.mailhost.example", settings.Settings.Get("email_server").Value.ValueXml.InnerText);
        Assert.DoesNotContain("mailhost", File.ReadAllText(dir + "bin/QuadeVex.BravaTia.Server.exe.config"));

        // The old C: log path is expected to be replaced by a path under the install root.
        Assert.Equal(dir + @"Log\SeltaNo_Logger.txt",
            XDocument.Load(dir + "Server_Config/log4netConfig.xml").Root.Element("log4net").Element("appender").Element("file").Attribute("value").Value);
        // localhost in the connection URL is expected to become this machine's host name, with the
        // port and path kept.
        Assert.Equal($"http://{Dns.GetHostName()}:7015/SeltaNo",
            XDocument.Load(dir + "EasyAdmin/config.xml").Root.Element("connection").Attribute("url").Value);
        // The trust file is found under XDG_CONFIG_HOME, which was pointed at the scratch folder
        // before Install ran.
        Assert.Equal(dir + "EasyAdmin", File.ReadAllText(dir + @"Macromedia/Flash Player/#Security/FlashPlayerTrust/bravatia.cfg").Trim());
        // Only the start of shttpd.conf is checked, so other lines may follow the document root.
        Assert.StartsWith("document_root " + dir + "EasyAdmin", File.ReadAllText(dir + "WebServer/shttpd.conf"));
    }
}
