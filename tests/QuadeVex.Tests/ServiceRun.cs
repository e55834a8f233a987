/*
 * Test plumbing for the legacy services. ServiceRun copies the test output folder to a temporary
 * directory, writes the lmutil state and Products.xml, and rewrites the exe.config settings. It
 * then starts the exe under mono-service and collects its output as a log. Its static helpers
 * build lmutil state JSON, post agent XML over HTTP, and query or empty the Firebird database,
 * whose path is fixed once per test run. QuadeVexDatabase creates that database through a script
 * and drops it when the collection of tests sharing it ends. SmtpSink starts a Python SMTP sink
 * and reads back the mails it stores as files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace QuadeVex.Tests
{
    /// <summary>
    /// Runs a legacy service exe the way its Main implies (mono-service), from a copy of the test
    /// output folder whose exe.config gets the test's settings; its lmutil reads the state in State.
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// The folder is found by walking up from the test output folder, so it works at any build
        /// output depth.
        /// </summary>
        public static readonly string LmTools = FindUp("stubs/lmtools");
        /// <summary>This run's own database (see QuadeVexDatabase), so services on the default one are left alone.</summary>
        public static readonly string Db = Path.Combine(Path.GetTempPath(), "quadevex-" + Guid.NewGuid().ToString("N") + ".fdb");
        public static readonly string DbConnection = "DataSource=127.0.0.1;User=SYSDBA;Password=masterkey;Database=" + Db;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "quadevex-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The state file sits inside Dir and is exported to the tool as LMTOOLS_STATE, so each
        /// run's tool reads its own state.
        /// </summary>
        public string State { get { return Path.Combine(Dir, "lmstate.json"); } }
        private readonly Process _process;
        /// <summary>
        /// The log is filled from both output streams on pool threads, hence the lock here and in
        /// Log.
        /// </summary>
        private readonly StringBuilder _log = new StringBuilder();

        /// <summary>
        /// settings come as name, value pairs; an odd count throws IndexOutOfRangeException when
        /// the last name has no value.
        /// </summary>
        public ServiceRun(string exe, string lmState, string products, params string[] settings)
        {
            Directory.CreateDirectory(Dir);
            // Only the top-level files are copied. Dir is new, so copying without overwrite cannot
            // collide.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            // The state is written before the process starts so that the first lmutil run already
            // finds it.
            WriteState(lmState);
            File.WriteAllText(Path.Combine(Dir, "Products.xml"), "<PRODUCTS>" + products + "</PRODUCTS>");
            string configFile = Path.Combine(Dir, exe + ".config");
            XDocument config = XDocument.Load(configFile);
            // Only the first section under applicationSettings gets its settings replaced.
            XElement section = config.Root.Element("applicationSettings").Elements().First();
            for (int i = 0; i < settings.Length; i += 2)
            {
                // Any existing setting of the same name is removed first, so each name ends up
                // once, with the test's value.
                section.Elements("setting").Where(s => (string)s.Attribute("name") == settings[i]).Remove();
                section.Add(new XElement("setting", new XAttribute("name", settings[i]), new XAttribute("serializeAs", "String"),
                    new XElement("value", settings[i + 1])));
            }
            config.Save(configFile);
            // --no-daemon keeps the service in the foreground, so its output can be read and Kill
            // stops it. The lock file lands in Dir, the working directory.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:lock " + exe)
            {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.EnvironmentVariables["LMTOOLS_STATE"] = State;
            _process = Process.Start(start);
            // Both handlers are attached before BeginOutputReadLine and BeginErrorReadLine, so no
            // early line is lost.
            _process.OutputDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>Replaces the lmutil state at once, so the tool never reads half a file.</summary>
        public void WriteState(string json)
        {
            File.WriteAllText(State + ".tmp", json);
            // File.Replace needs an existing target, so the first write moves the temporary file
            // instead. Either way the tool sees the whole old file or the whole new one.
            if (File.Exists(State)) File.Replace(State + ".tmp", State, null); else File.Move(State + ".tmp", State);
        }

        /// <summary>Polls until the condition holds; fails with the service's log after 40 s.</summary>
        public void WaitFor(Func<bool> condition, string what)
        {
            // The condition is tried every 300 ms, and an exception from it ends the wait at once.
            for (DateTime end = DateTime.Now.AddSeconds(40); DateTime.Now < end; Thread.Sleep(300))
                if (condition()) return;
            Assert.Fail("Timed out waiting for " + what + ". Service log:\n" + Log);
        }

        public string Log { get { lock (_log) return _log.ToString(); } }

        public void Dispose()
        {
            // Kill on a process that has already exited throws InvalidOperationException, which is
            // ignored; a directory that cannot be deleted is left behind.
            try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        public static string Post(int port, string xml)
        {
            // The XML is posted to the /SeltaNo path and the response body is returned; a
            // non-success status surfaces as a WebException from UploadString.
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                return client.UploadString("http://127.0.0.1:" + port + "/SeltaNo", xml);
        }

        /// <summary>A lmutil state with one server 27000@127.0.0.1 and vendor ARCGIS.</summary>
        public static string LmState(string features)
        {
            return "{\"servers\": [{\"port\": 27000, \"hosts\": [\"127.0.0.1\"], \"version\": \"11.16.2\", " +
                   "\"vendors\": [{\"name\": \"ARCGIS\", \"features\": [" + features + "]}]}]}";
        }

        public static string Feature(string name, int total, params string[] checkouts)
        {
            // Every feature has version 10.1 and expiry 1-jan-2030, and the checkouts are joined
            // with commas into its array.
            return "{\"name\": \"" + name + "\", \"version\": \"10.1\", \"total\": " + total + ", \"expiry\": \"1-jan-2030\", \"checkouts\": [" +
                   string.Join(",", checkouts) + "]}";
        }

        public static string Checkout(string user, string host, int handle, int minutesAgo)
        {
            // start is local time minus minutesAgo in sortable form with no offset; at 10:00 with
            // minutesAgo 5 it reads 09:55:00.
            return "{\"user\": \"" + user + "\", \"host\": \"" + host + "\", \"display\": \"" + host + "\", \"version\": \"10.1\", " +
                   "\"handle\": " + handle + ", \"start\": \"" + DateTime.Now.AddMinutes(-minutesAgo).ToString("s") + "\"}";
        }

        public static object Scalar(string sql)
        {
            // Each call opens a new connection, so callers need nothing beyond the database
            // existing.
            using (FbConnection connection = new FbConnection(DbConnection))
            {
                connection.Open();
                return new FbCommand(sql, connection).ExecuteScalar();
            }
        }

        /// <summary>Empties every table of the QuadeVex.BravaTia database (stubs/firebird/quadevex.sql).</summary>
        public static void ClearDb()
        {
            foreach (string table in new[] { "LICENSE_INVENTORY", "USED_LICENSES", "USED_LICENSES_HS", "STATISTICS_DAYS",
                "STATISTICS_WEEKS", "STATISTICS_MONTHS", "STATISTICS_CLOSINGS", "COMPUTERS", "AGENT_PROCESSES",
                "PROCESS_PRODUCTS", "UNMANAGED_WORKSTATIONS", "LICENSE_KILL_HS", "MESSAGES_HS" })
                Scalar("DELETE FROM JALDEREN_" + table);
        }

        public static string FindUp(string relative)
        {
            // Walks from the output folder up to the root and returns the nearest ancestor that
            // contains relative.
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, relative))) return Path.Combine(dir.FullName, relative);
            throw new DirectoryNotFoundException(relative);
        }
    }

    /// <summary>
    /// The Firebird database of the QuadeVex.BravaTia tests: created by stubs/firebird/start.sh at a
    /// path of this run, dropped at the end.
    /// </summary>
    public sealed class QuadeVexDatabase : IDisposable
    {
        public QuadeVexDatabase()
        {
            // The script gets this run's database path as its only argument.
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + ServiceRun.FindUp("stubs/firebird") + "/start.sh\" " + ServiceRun.Db)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // The script's combined output goes into the failure message.
                Assert.True(process.ExitCode == 0, "stubs/firebird/start.sh failed:\n" + output);
            }
        }

        /// <summary>
        /// Pools are cleared first so that no pooled connection keeps the database open when it is
        /// dropped.
        /// </summary>
        public void Dispose() { FbConnection.ClearAllPools(); FbConnection.DropDatabase(ServiceRun.DbConnection); }
    }

    [CollectionDefinition("QuadeVex.BravaTia database")]
    public class QuadeVexDatabaseCollection : ICollectionFixture<QuadeVexDatabase> { }

    /// <summary>The SMTP stand-in (stubs/smtp/smtp_sink.py) on a free port, storing each mail in a folder of its own.</summary>
    public sealed class SmtpSink : IDisposable
    {
        public readonly int Port = TestPorts.FreePort();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "quadevex-smtp-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;

        public SmtpSink()
        {
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "\"" + ServiceRun.FindUp("stubs/smtp") + "/smtp_sink.py\" " + Port + " \"" + _dir + "\"") { UseShellExecute = false });
            // Tries a TCP connect every 200 ms until the sink accepts. After 20 s, or once the
            // script has exited, the SocketException is rethrown.
            for (DateTime end = DateTime.Now.AddSeconds(20); ; Thread.Sleep(200))
                try { using (new TcpClient("127.0.0.1", Port)) break; }
                catch (SocketException) { if (DateTime.Now > end || _process.HasExited) throw; }
        }

        /// <summary>The mails received so far, as sent (headers and body).</summary>
        public List<string> Mails
        {
            // Each .eml file is one mail. Before the first mail the folder may not exist, and that
            // reads as no mails.
            get { return Directory.Exists(_dir) ? Directory.GetFiles(_dir, "*.eml").Select(File.ReadAllText).ToList() : new List<string>(); }
        }

        public void Dispose()
        {
            try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
