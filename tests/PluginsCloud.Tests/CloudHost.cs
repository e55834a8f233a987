/*
 * Gives the cloud plug-in tests one Sample call. It starts a Python stub API for the vendor on a
 * state file, configures one server for the chosen plug-in type, runs the plug-in's command and
 * analysis, and returns the output, the analysis and the state file as the stub left it. The
 * plug-ins are loaded once per process, in static initialisers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using log4net;
using SeltaNo.Shared.LicenseServerPlugin;

namespace PluginsCloud.Tests
{
    /// <summary>
    /// Loads the three cloud plug-ins through a plug-ins XML with 018's PluginsLoader and
    /// LMPluginsManager as the server does, and samples one server of a type (as LMHandler:
    /// SetLogger, Init, ExecuteLicenseOutput, PreAnalyze, Analyze) against
    /// stubs/cloudapi/cloudapi.py serving a copy of a state file.
    /// </summary>
    public static class CloudHost
    {
        /// <summary>
        /// Field initialisers run in order of declaration, so Root is set before Load uses it to
        /// build the plug-in paths.
        /// </summary>
        public static readonly string Root = FindRoot();
        static readonly Dictionary<string, IPluginInitiator> Initiators = Load();
        /// <summary>
        /// Increased on every Sample, so each sampled server, and the logger id built from it, is
        /// distinct.
        /// </summary>
        static int _serverId;

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until stubs/cloudapi/cloudapi.py is found.
            while (!File.Exists(Path.Combine(dir, "stubs", "cloudapi", "cloudapi.py")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        static Dictionary<string, IPluginInitiator> Load()
        {
            var xml = Path.GetTempFileName();
            // Writes one Plugin element per cloud plug-in, each with the path of its Debug build
            // DLL under Root and its descriptor name.
            File.WriteAllText(xml, "<Plugins>" + string.Concat(new[] {
                ("008_BravaTiaLicenseManagerPluginAuto", "AutodeskCloud", "AutodeskCloud"),
                ("009_BravaTiaLicenseManagerPluginESRI", "ESRI", "ArcGIS Online"),
                ("010_BravaTiaLicenseManagerPluginAdob", "AdobeCloud", "AdobeCloud") }.Select(p =>
                $"<Plugin path=\"{Path.Combine(Root, p.Item1, "bin", "Debug", $"BravaTia.LicenseManager.Plugin.{p.Item2}.dll")}\" descriptors=\"{p.Item3}\"/>")) + "</Plugins>");
            // Each loaded plug-in is registered as an initiator, and its descriptors are
            // registered as supported server types of that plug-in's type.
            var manager = new LMPluginsManager();
            foreach (var loaded in PluginsLoader<IPluginInitiator>.Instance.LoadPlugins(xml))
            {
                manager.AddPluginInitiator(loaded.Plugin);
                manager.AddSupportedLicenseServerType(loaded.PluginDescriptors, loaded.Plugin.LicenseManagerType);
            }
            // Sample looks up these initiators by the type string passed to it.
            return manager.PluginInitiators;
        }

        public class Run
        {
            /// <summary>
            /// The command output. Its stream may be null.
            /// </summary>
            public LicenseOutput Output;
            /// <summary>
            /// Left null when the output has no stream to analyse.
            /// </summary>
            public ILicenseManagerAnalysis Analysis;
            /// <summary>
            /// The stub's state file as read after the run, so the tests can see what the plug-in
            /// changed.
            /// </summary>
            public string State;
        }

        /// <summary>
        /// state: a file name under tests/PluginsCloud.Tests or JSON text (single quotes allowed).
        /// </summary>
        public static Run Sample(string vendor, string type, string state, string password = "Secret1", char showAllocations = '0')
        {
            var stateFile = Path.GetTempFileName();
            // A name ending in .json is copied from the test folder. Any other text is treated as
            // JSON, with single quotes replaced by double quotes.
            File.WriteAllText(stateFile, state.EndsWith(".json") ? File.ReadAllText(Path.Combine(Root, "tests", "PluginsCloud.Tests", state)) : state.Replace('\'', '"'));
            var stub = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Root, "stubs", "cloudapi", "cloudapi.py")}\" {vendor} \"{stateFile}\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // The stub prints its port as the second word of its first output line. The read
                // blocks until that line arrives.
                int port = int.Parse(stub.StandardOutput.ReadLine().Split(' ')[1]);
                // The ESRI stub expects a different login than the other two vendors.
                var user = vendor == "esri" ? "gisadmin" : "admin@acme.com";
                var server = new LicenseServerBase
                {
                    ID = ++_serverId, Description = vendor, LicenseManagerType = type, TimeZone = "UTC", ShowAllocations = showAllocations,
                    // ArcGIS builds http://<Hostname>/sharing/rest without the port
                    LMHosts = { new LMHostBase { Hostname = vendor == "esri" ? $"127.0.0.1:{port}" : "127.0.0.1", Port = port, LoginPassword = UserPassword.Encrypt(user, password, false) } }
                };
                var initiator = Initiators[type];
                // The config change goes to the shared type before the plug-in is created, so that
                // plug-in uses this run's port.
                initiator.LicenseManagerType.InitConfigItems(new Dictionary<string, string> { { "adobe_ims_host", $"127.0.0.1:{port}" } });
                var plugin = initiator.CreatePlugin();
                // Sets the server's logger id on the thread context before the logger is set and
                // Init runs.
                ThreadContext.Properties[LicenseManagerPlugin.SERVER_ID_PROPERTY] = LicenseManagerPlugin.GenerateLoggerID("cloud", server.ID);
                plugin.SetLogger(LogManager.GetLogger("cloud"));
                plugin.Init(server, null);

                var run = new Run { Output = plugin.Executer.ExecuteLicenseOutput() };
                if (run.Output.OutputStream != null)
                {
                    // The pre-analysis runs before Analyze, in the same order as LMHandler, so the
                    // analyzer state matches what the server produces.
                    plugin.Analyzer.PreAnalyze(run.Output);
                    run.Analysis = new LicenseManagerAnalyzerTemplate(plugin.Analyzer, null).Analyze(run.Output, false);
                }
                // Read before the finally block deletes the file.
                run.State = File.ReadAllText(stateFile);
                return run;
            }
            finally
            {
                // Runs even when a step fails, so no stub process or state file is left behind.
                stub.Kill();
                File.Delete(stateFile);
            }
        }
    }
}
