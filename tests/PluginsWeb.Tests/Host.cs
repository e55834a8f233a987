/*
 * Loads the plug-ins for the web tests, runs them the way the server does, and starts the local
 * HTTP server they talk to. Host finds the repository root and, on first use, loads every
 * initiator from a rewritten copy of the server's plug-in list. It offers Create, Query and
 * Analyze, plus Text for analysing fixed output and DeadPort for a port with no listener. LmHttp
 * starts lmhttp.py with python3 on a state file, reads the server's port from its first output
 * line, and on Dispose stops the server and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using SeltaNo.Shared.LicenseServerPlugin;

namespace PluginsWeb.Tests
{
    // The plug-ins as the server wires them (037 LMsSupervisor.InitLicenseManagersPlugins/CreateHandler, LMHandler):
    // the server's plug-ins list (paths pointed at this folder) through PluginsLoader, one initiator per descriptor,
    // config items into the type, CreatePlugin, Init, execute, PreAnalyze, analyze through the template.
    static class Host
    {
        /// <summary>
        /// Repo has to be initialised before Initiators, because Load reads it; static field
        /// initialisers run in textual order.
        /// </summary>
        public static readonly string Repo = FindRepo();
        static readonly Dictionary<string, IPluginInitiator> Initiators = Load();

        static string FindRepo()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the output folder until it finds the directory that holds
            // stubs/lmhttp.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "lmhttp")))
                dir = dir.Parent;
            return dir.FullName;
        }

        static Dictionary<string, IPluginInitiator> Load()
        {
            var list = Path.GetTempFileName();
            // Points each plugins/ path at the output folder; TrimEnd drops a trailing slash
            // before one is added, so the joined path has a single slash.
            File.WriteAllText(list, File.ReadAllText(Path.Combine(Repo, "037_BravaTiaServer", "LicenseServerPlugin.xml"))
                .Replace("path=\"plugins/", "path=\"" + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/"));
            var initiators = new Dictionary<string, IPluginInitiator>();
            foreach (var loaded in PluginsLoader<IPluginInitiator>.Instance.LoadPlugins(list))
                foreach (var descriptor in loaded.PluginDescriptors)
                    initiators[descriptor] = loaded.Plugin;
            // The rewritten list is only needed while loading, so it is deleted afterwards.
            File.Delete(list);
            return initiators;
        }

        public static ILicenseManagerPlugin Create(string lmType, int port, Dictionary<string, string> config = null, string loginPassword = null)
        {
            var initiator = Initiators[lmType];
            // The config goes to the type held by the initiator and is passed on as given, null
            // included.
            initiator.LicenseManagerType.InitConfigItems(config);
            var plugin = initiator.CreatePlugin();
            // The server has one LM host on loopback with the given port and login.
            plugin.Init(new LicenseServerBase
            {
                ID = 1, Description = lmType, TimeZone = "UTC", ServerSideSampling = '1',
                LMHosts = new List<LMHostBase> { new LMHostBase { ID = 1, Hostname = "127.0.0.1", Port = port, LoginPassword = loginPassword } }
            }, new AdditionalParams());
            return plugin;
        }

        public static ILicenseManagerAnalysis Analyze(ILicenseManagerPlugin plugin, LicenseOutput output)
        {
            plugin.Analyzer.PreAnalyze(output);
            return new LicenseManagerAnalyzerTemplate(plugin.Analyzer, null).Analyze(output, false);
        }

        public static ILicenseManagerAnalysis Query(ILicenseManagerPlugin plugin, out LicenseOutput output)
        {
            output = plugin.Executer.ExecuteLicenseOutput();
            // The execution time is stamped before analysis, as Text does for fixed output.
            output.ExecutionTime = DateTime.UtcNow;
            return Analyze(plugin, output);
        }

        public static ILicenseManagerAnalysis Query(ILicenseManagerPlugin plugin) => Query(plugin, out _);

        /// <summary>
        /// Wraps fixed text as tool output, so a parser can be tested without running a server.
        /// </summary>
        public static LicenseOutput Text(string text) =>
            new LicenseOutput { OutputStream = new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text))), ExecutionTime = DateTime.UtcNow };

        /// <summary>
        /// Binding to port 0 lets the system pick a free port; after Stop nothing listens there,
        /// unless another process takes the port in the meantime.
        /// </summary>
        public static int DeadPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    // stubs/lmhttp/lmhttp.py on a free loopback port, answering from a state file (JSON written with ' for ").
    sealed class LmHttp : IDisposable
    {
        public readonly string StateFile = Path.GetTempFileName();
        public readonly int Port;
        readonly Process _process;

        public LmHttp(string state)
        {
            SetState(state);
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Host.Repo, "stubs", "lmhttp", "lmhttp.py")}\" \"{StateFile}\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Takes the second space-separated word of the server's first output line as the port,
            // so a line like "<word> 54321" gives 54321; ReadLine blocks until that line arrives.
            Port = int.Parse(_process.StandardOutput.ReadLine().Split(' ')[1]);
        }

        /// <summary>
        /// Replaces every single quote with a double quote, so a state value cannot itself contain
        /// a single quote.
        /// </summary>
        public void SetState(string state) => File.WriteAllText(StateFile, state.Replace('\'', '"'));

        public void Dispose()
        {
            // Kills the server only if it is still running, then removes its state file.
            if (!_process.HasExited)
                _process.Kill();
            File.Delete(StateFile);
        }
    }
}
