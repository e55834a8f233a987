using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using BravaTia.Server;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.Listeners;
using BravaTia.Server.Logic;
using BravaTia.Server.Properties;
using BravaTia.Shared.Enums;
using Xunit;

namespace ServerUi.Tests
{
    // Starts the server's customer mapper the way BravaTia_Services.StartBravaTia does (CustomerMapper.Init on
    // db_type MySql), on a fresh MariaDB database of its own (stubs/mariadb/start.sh bravatia_ui_<random>, made from
    // 041's scripts), dropped again after the run. No licence: the tests call what UIListener.PerformRequest calls
    // after its licence gate.
    public sealed class ServerFixture : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public string DbName { get; } = "bravatia_ui_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public ServerFixture()
        {
            Run("bash", Path.Combine(RepoRoot, "stubs/mariadb/start.sh") + " " + DbName);
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // The server's log (Logs/BravaTia_Server.txt beside the test dll), as BravaTia_Services configures it.
            log4net.Config.XmlConfigurator.Configure(new FileInfo("log4net.config"));
            // The same keys SeltaNo.exe.config gives the server; the database is this run's own.
            Settings.Default["db_type"] = "MySql";
            Settings.Default["mysql_database"] = "127.0.0.1";
            Settings.Default["mysql_port"] = "3306";
            Settings.Default["mysql_userid"] = "bravatia";
            Settings.Default["mysql_password"] = "bravatia";
            Settings.Default["mysql_datasource"] = DbName;
            CustomerMapper.SaasMode = false;
            CustomerMapper.Init(null, null, null, null, null);
            // The product licence check runs as at start and finds no licence (the gate stays shut).
            BravaTia.Server.Logic.Licensing.BravaTiaLicensingManager.Instance("none").Start();
            // SeltaNo.Start starts the LM supervisors licensed or not; GET_BASIC_CONFIG waits for them.
            CustomerMapper.StartLMsSupervisors(false);
        }

        public void Dispose()
        {
            // SERVERUI_KEEP_DB=1 keeps the database for a look after the run.
            if (Environment.GetEnvironmentVariable("SERVERUI_KEEP_DB") == null)
                try { Run("mariadb", "-e \"DROP DATABASE IF EXISTS `" + DbName + "`\""); } catch { }
        }

        public static string Run(string file, string args, string stdin = null)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                RedirectStandardInput = stdin != null,
            };
            using (var p = Process.Start(psi))
            {
                if (stdin != null) { p.StandardInput.Write(stdin); p.StandardInput.Close(); }
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {args}: exit {p.ExitCode}: {error}{output}");
                return output;
            }
        }

        public string Sql(string sql) => Run("mariadb", "-N -B " + DbName, sql);

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs/mariadb/start.sh"))) dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("repository root not found");
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    // What every job test shares: the request XML as the UI sends it, parsed by XmlAnalyzer exactly as
    // UIListener.AnalyzeMessage does (customer "none", no Windows authentication).
    public abstract class UiJobTest
    {
        protected const string Customer = "none";
        protected const string SenderIP = "127.0.0.1";
        protected readonly ServerFixture Server;

        protected UiJobTest(ServerFixture server) { Server = server; }

        protected static XmlAnalyzer Request(string type, string body = "", string attributes = "")
            => new XmlAnalyzer($"<ULM><MESSAGE type=\"{type}\" timezone=\"UTC\" {attributes}/>{body}</ULM>", Customer, null);

        protected static XmlDocument Xml(object reply)
        {
            Assert.NotNull(reply);
            var doc = new XmlDocument();
            doc.LoadXml(reply.ToString());
            return doc;
        }

        // The reply's MESSAGE type as a MessageTypes value (several names share one value, so names are not compared).
        protected static MessageTypes TypeOf(object reply)
            => (MessageTypes)Enum.Parse(typeof(MessageTypes), ((XmlElement)Xml(reply).SelectSingleNode("/ULM/MESSAGE")).GetAttribute("type"), true);

        protected static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 6);
    }
}
