using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DbUpgrade.Tests
{
    /// <summary>A database of its own on the loopback MariaDB (stubs/mariadb/start.sh), dropped afterwards.</summary>
    public sealed class TestDatabase : IDisposable
    {
        const string Server = "Server=127.0.0.1;Port=3306;Uid=bravatia;Pwd=bravatia";

        public TestDatabase()
        {
            Name = "bravatia_upg_" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Execute(Server, "CREATE DATABASE `" + Name + "` CHARACTER SET utf8mb4");
        }

        public string Name { get; }

        /// <summary>The form of the tool's help example.</summary>
        public string ConnectionString => "Server=127.0.0.1;Port=3306;Database=" + Name + ";User Id=bravatia;Password=bravatia";

        public object Scalar(string sql)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public List<string> Column(string sql)
        {
            var values = new List<string>();
            using (var connection = new MySqlConnection(ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        values.Add(Convert.ToString(reader[0]));
            }
            return values;
        }

        /// <summary>VERSION_NAME of JALDEREN_VERSION, or null while the table is missing.</summary>
        public string Version()
        {
            try { return Convert.ToString(Scalar("SELECT VERSION_NAME FROM jalderen_version")); }
            catch (MySqlException e) when (e.Number == 1146) { return null; }
        }

        static void Execute(string connectionString, string sql)
        {
            using (var connection = new MySqlConnection(connectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public void Dispose() => Execute(Server, "DROP DATABASE IF EXISTS `" + Name + "`");
    }

    /// <summary>
    /// A server bin folder as 041 reads it (-bravatiaBin): only SeltaNo.exe.config with the server's db settings.
    /// </summary>
    public sealed class ServerBin : IDisposable
    {
        public ServerBin(string dbType, string mysqlDatabase)
        {
            Directory.CreateDirectory(Path);
            File.WriteAllText(System.IO.Path.Combine(Path, "SeltaNo.exe.config"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <sectionGroup name=""applicationSettings"" type=""System.Configuration.ApplicationSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"">
      <section name=""BravaTia.Server.Properties.Settings"" type=""System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"" requirePermission=""false"" />
    </sectionGroup>
  </configSections>
  <applicationSettings>
    <BravaTia.Server.Properties.Settings>
      <setting name=""db_type"" serializeAs=""String""><value>{dbType}</value></setting>
      <setting name=""mysql_database"" serializeAs=""String""><value>127.0.0.1</value></setting>
      <setting name=""mysql_datasource"" serializeAs=""String""><value>{mysqlDatabase}</value></setting>
      <setting name=""mysql_port"" serializeAs=""String""><value>3306</value></setting>
      <setting name=""mysql_userid"" serializeAs=""String""><value>bravatia</value></setting>
      <setting name=""mysql_password"" serializeAs=""String""><value>bravatia</value></setting>
    </BravaTia.Server.Properties.Settings>
  </applicationSettings>
</configuration>
");
        }

        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dbupgrade-bin-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(Path, true);
    }

    /// <summary>
    /// An Xvfb display of the tests' own (a free number chosen by Xvfb itself): AllDBUpgrade is a Windows Forms
    /// program, which needs a display even when it runs silently.
    /// </summary>
    public sealed class XDisplay : IDisposable
    {
        readonly Process _xvfb;

        public XDisplay()
        {
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _xvfb.ErrorDataReceived += (s, e) => { };
            _xvfb.BeginErrorReadLine();
            Name = TestDisplay.WaitUntilOpen(":" + _xvfb.StandardOutput.ReadLine().Trim());
        }

        public string Name { get; }

        /// <summary>Runs xdotool on this display and returns its output.</summary>
        public string XDoTool(string arguments)
        {
            var info = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["DISPLAY"] = Name;
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>
        /// Waits for a shown window of that exact name and clicks it (no window manager runs: a click, not a focus);
        /// nothing to do once the program has ended.
        /// </summary>
        public void Click(string windowName, Process whileRunning)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            string window = "";
            while (window == "" && !whileRunning.HasExited && DateTime.UtcNow < deadline)
            {
                window = XDoTool("search --onlyvisible --name \"^" + windowName + "$\"").Split('\n')[0].Trim();
                if (window == "")
                    Thread.Sleep(200);
            }
            if (window == "" && whileRunning.HasExited)
                return;
            if (window == "")
                throw new TimeoutException("No window \"" + windowName + "\" appeared");
            XDoTool("mousemove --window " + window + " 10 8 click 1");
        }

        public void Dispose()
        {
            if (!_xvfb.HasExited)
                _xvfb.Kill();
            _xvfb.Dispose();
        }
    }

    /// <summary>One start of AllDBUpgrade.exe under Mono, as its callers start it.</summary>
    public sealed class UpgradeRun
    {
        readonly StringBuilder _output = new StringBuilder();
        readonly StringBuilder _error = new StringBuilder();

        /// <summary>The folder of AllDBUpgrade.exe as built, with the scripts it ships in scripts/MySql.</summary>
        public static string ShippedAppFolder => Path.GetDirectoryName(new Uri(typeof(BravaTia.DBUpgradeProcess).Assembly.CodeBase).LocalPath);

        /// <summary>
        /// A copy of the program in a temp folder whose scripts/MySql holds the test script set ScriptSets/&lt;set&gt;
        /// (041 reads the scripts beside its exe; Mono follows symbolic links, so the files are copied).
        /// </summary>
        public static string AppFolderWithScripts(string set)
        {
            string folder = Path.Combine(Path.GetTempPath(), "dbupgrade-app-" + Guid.NewGuid().ToString("N"));
            string scripts = Path.Combine(folder, "scripts", "MySql");
            Directory.CreateDirectory(scripts);
            foreach (string file in Directory.GetFiles(ShippedAppFolder).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            foreach (string file in Directory.GetFiles(Path.Combine(ShippedAppFolder, "ScriptSets", set)))
                File.Copy(file, Path.Combine(scripts, Path.GetFileName(file)));
            return folder;
        }

        public UpgradeRun(XDisplay display, string appFolder, params string[] arguments)
        {
            var info = new ProcessStartInfo("mono", Quote(Path.Combine(appFolder, "AllDBUpgrade.exe")) + " " + string.Join(" ", arguments.Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["DISPLAY"] = display.Name;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process = Process.Start(info);
            Process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { lock (_error) _error.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public Process Process { get; }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public string Error { get { lock (_error) return _error.ToString(); } }

        /// <summary>Waits for the exit and returns the exit code; a run that hangs is killed and fails the test.</summary>
        public int Wait(int seconds = 120)
        {
            if (!Process.WaitForExit(seconds * 1000))
            {
                Process.Kill();
                throw new TimeoutException("AllDBUpgrade did not end:\n" + Output);
            }
            Process.WaitForExit();
            return Process.ExitCode;
        }

        static string Quote(string argument) => argument.Length > 0 && argument.IndexOfAny(new[] { ' ', ';', '"' }) < 0
            ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";
    }
}
