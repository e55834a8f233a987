using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Properties;
using MySql.Data.MySqlClient;
using Xunit;

namespace ServerListeners.Tests
{
    static class Ext
    {
        public static T With<T>(this T x, Action<T> a) { a(x); return x; }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerDb> { }

    /// <summary>
    /// A fresh server database for this run (stubs/mariadb/start.sh bravatia_ls_&lt;random&gt;, dropped at the end),
    /// named in the setting the server reads (mysql_datasource), with the listeners' ports set to free loopback ports
    /// in the DB config the way the server reads them; then CustomerMapper.Init as BravaTia_Services.StartBravaTia does.
    /// </summary>
    public sealed class ServerDb : IDisposable
    {
        public static readonly string Root = FindRoot();
        public string Name { get; }
        public string LogFile { get; }
        public int AgentPort { get; } = TestPorts.FreePort();
        public int LoggingPort { get; } = TestPorts.FreePort();
        public int ApiPort { get; } = TestPorts.FreePort();
        public int RouterPort { get; } = TestPorts.FreePort();

        public ServerDb()
        {
            Name = "bravatia_ls_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The server's log of this run, for reading when a test fails.
            LogFile = Path.Combine(Path.GetTempPath(), Name + ".log");
            log4net.Config.BasicConfigurator.Configure(new log4net.Appender.FileAppender
            {
                File = LogFile, Layout = new log4net.Layout.PatternLayout("%date [%thread] %-5level %logger - %message%newline"),
                Threshold = log4net.Core.Level.Info
            }.With(a => a.ActivateOptions()));
            Run("bash", Path.Combine(Root, "stubs", "mariadb", "start.sh") + " " + Name);
            LoadServerSettings();
            Settings.Default["mysql_datasource"] = Name;
            SetConfig("agent_listener_port", "System.Int32", AgentPort.ToString());
            // Not in the shipped schema: without it the agents listener opens its port but starts no consumer.
            SetConfig("agent_listener_threads", "System.Int32", "4");
            SetConfig("logging_listener_port", "System.Int32", LoggingPort.ToString());
            SetConfig("api_service_port", "System.Int32", ApiPort.ToString());
            SetConfig("router_service_port", "System.Int32", RouterPort.ToString());
            CustomerMapper.Init(null, null, null, null, null);
        }

        /// <summary>
        /// The server's SeltaNo.exe.config settings (db_type MySql on loopback...) into Settings.Default: the test
        /// host does not read the test assembly's config under Mono.
        /// </summary>
        static void LoadServerSettings()
        {
            var doc = new System.Xml.XmlDocument();
            doc.Load(Path.Combine(Root, "037_BravaTiaServer", "App.config"));
            foreach (System.Xml.XmlElement e in doc.SelectNodes("/configuration/applicationSettings/BravaTia.Server.Properties.Settings/setting"))
            {
                var property = Settings.Default.Properties[e.GetAttribute("name")];
                if (property == null) continue;
                string value = e.SelectSingleNode("value")?.InnerText ?? "";
                Settings.Default[property.Name] = System.ComponentModel.TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value);
            }
        }

        public string ConnectionString => $"Server=127.0.0.1;Port=3306;Database={Name};Uid=bravatia;Pwd=bravatia;CharSet=utf8";

        public void SetConfig(string name, string type, string value)
        {
            if (Convert.ToInt32(Scalar("SELECT COUNT(*) FROM jalderen_config WHERE CONFIG_NAME=@n", ("@n", name))) == 0)
                Exec("INSERT INTO jalderen_config (CONFIG_NAME, CONFIG_TYPE, CONFIG_VAL, CONFIG_CATEGORY) VALUES (@n, @t, @v, 0)", ("@n", name), ("@t", type), ("@v", value));
            else
                Exec("UPDATE jalderen_config SET CONFIG_VAL=@v WHERE CONFIG_NAME=@n", ("@n", name), ("@v", value));
        }

        public int Exec(string sql, params (string, object)[] args)
        {
            using (var c = new MySqlConnection(ConnectionString))
            using (var cmd = new MySqlCommand(sql, c))
            {
                c.Open();
                foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
                return cmd.ExecuteNonQuery();
            }
        }

        public object Scalar(string sql, params (string, object)[] args)
        {
            using (var c = new MySqlConnection(ConnectionString))
            using (var cmd = new MySqlCommand(sql, c))
            {
                c.Open();
                foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>The server log's last lines, for the message of a failed wait.</summary>
        public string LogTail()
        {
            using (var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return string.Join("\n", reader.ReadToEnd().Split('\n').Reverse().Take(40).Reverse());
        }

        /// <summary>Waits until the query's first value reads as expected (work the server does on its own threads).</summary>
        public void WaitFor(string sql, string expected, int seconds = 60)
        {
            string value = null;
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; System.Threading.Thread.Sleep(250))
                if ((value = Convert.ToString(Scalar(sql), System.Globalization.CultureInfo.InvariantCulture)) == expected) return;
            Assert.Fail($"{sql}: {value}, expected {expected} (server log: {LogFile})\n{LogTail()}");
        }

        /// <summary>POSTs a ULM message to a listener on loopback as an agent or broker does; returns the reply.</summary>
        public static string Post(int port, string body, string contentType = "text/xml")
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            {
                var reply = http.PostAsync($"http://127.0.0.1:{port}/SeltaNo/", new StringContent(body, Encoding.UTF8, contentType)).Result;
                return reply.Content.ReadAsStringAsync().Result;
            }
        }

        public static string Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {args}: {output}");
            return output;
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "mariadb", "start.sh"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("repository root (stubs/mariadb/start.sh)");
        }

        public void Dispose()
        {
            try { SessionProducer.Instance.CloseAllFactories(); } catch { }
            try { Exec($"DROP DATABASE `{Name}`"); } catch { }
        }
    }
}
