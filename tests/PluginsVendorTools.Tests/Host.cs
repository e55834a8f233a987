/*
 * Builds the license-manager plug-ins the way the server does and runs them end to end against the
 * vendor tools. The static constructor finds the repository root and points PATH and LMTOOLS_STATE
 * at the tools folder and at a temp copy of state.json. It then loads every initiator from a
 * rewritten copy of the server's plug-in list and gives each type the same tool-path config.
 * Create builds and initialises a plug-in for one type and its hosts, and Query runs the tool, can
 * rewrite its output, and analyses it. Tests change what the tools print only by editing the state
 * file through ResetState and EditState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared.LicenseServerPlugin;

namespace PluginsVendorTools.Tests
{
    // The plug-ins as the server wires them (037 LMsSupervisor.InitLicenseManagersPlugins, LMHandler): the server's
    // plug-ins list (paths pointed at this folder) through PluginsLoader, the tool paths as config items of the type,
    // CreatePlugin, Init, ExecuteLicenseOutput, PreAnalyze, analysis through the template. The tools are the stand-ins
    // in stubs/lmtools (cmd.exe on PATH) over a copy of state.json ($LMTOOLS_STATE).
    static class Host
    {
        /// <summary>
        /// Folder holding the tool executables; it is set once by the static constructor and put in
        /// front of PATH.
        /// </summary>
        public static readonly string Tools;
        /// <summary>
        /// Temp file the tools read their state from; this one file is shared by every test in the
        /// process.
        /// </summary>
        public static readonly string State = Path.GetTempFileName();
        /// <summary>
        /// Keyed by plug-in descriptor, which is the type string passed to Create; several
        /// descriptors can map to the same initiator.
        /// </summary>
        static readonly Dictionary<string, IPluginInitiator> Initiators = new Dictionary<string, IPluginInitiator>();

        static Host()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder until a parent holds the tool scripts; that
            // parent is also where the server's plug-in list is read from.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "lmtools", "vendortools.py")))
                dir = dir.Parent;
            Tools = Path.Combine(dir.FullName, "stubs", "lmtools");
            // Both variables are set before any tool runs, because a child process takes its
            // environment from this process when it starts.
            Environment.SetEnvironmentVariable("LMTOOLS_STATE", State);
            Environment.SetEnvironmentVariable("PATH", Tools + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            ResetState();
            var list = Path.GetTempFileName();
            // Rewrites each plugins/ path in the server's list so it resolves inside the test
            // output folder, where the plug-in assemblies are loaded from.
            File.WriteAllText(list, File.ReadAllText(Path.Combine(dir.FullName, "037_BravaTiaServer", "LicenseServerPlugin.xml"))
                .Replace("path=\"plugins/", "path=\"" + Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory) + "/"));
            foreach (var loaded in PluginsLoader<IPluginInitiator>.Instance.LoadPlugins(list))
                foreach (var descriptor in loaded.PluginDescriptors)
                    Initiators[descriptor] = loaded.Plugin;
            // Every type receives the same dictionary holding all tool paths, each pointing at an
            // .exe in the tools folder.
            var config = new Dictionary<string, string>
            {
                ["splm_path"] = Tool("splm"), ["lmx_endutil_path"] = Tool("lmxendutil"), ["lsdyna_lstc_qrun_path"] = Tool("lstc_qrun"),
                ["lsdyna_lstc_qkill_path"] = Tool("lstc_qkill"), ["cmu_path"] = Tool("cmu"), ["olicense_monitorlm_path"] = Tool("olixtool"),
                ["lum_i4blt_path"] = Tool("i4blt"), ["slickedit_selicutil_path"] = Tool("selicutil"), ["DSLS_DSLicSrv_path"] = Tool("DSLicSrv"),
                ["mathlm_monitorlm_path"] = Tool("monitorlm"), ["eplanlm_monitor_path"] = Tool("ElmMonitor"), ["beta_lm_path"] = Tool("beta_lm_stat"),
            };
            foreach (var initiator in Initiators.Values)
                initiator.LicenseManagerType.InitConfigItems(config);
        }

        /// <summary>
        /// For example, Tool("splm") gives the tools folder joined with splm.exe.
        /// </summary>
        static string Tool(string name) => Path.Combine(Tools, name + ".exe");

        /// <summary>
        /// Overwrites the shared state with the unedited state.json from the output folder.
        /// </summary>
        public static void ResetState() =>
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state.json"), State, true);

        /// <summary>
        /// This is a plain text replacement, so from must match the JSON exactly, including
        /// spacing, quotes and newlines; if it is not found, the state stays unchanged.
        /// </summary>
        public static void EditState(string from, string to) => File.WriteAllText(State, File.ReadAllText(State).Replace(from, to));

        /// <summary>
        /// With no triad hosts the single host is used and the server is not a triad. Otherwise
        /// host is ignored and each triad host becomes an LM host with IDs 1, 2, 3 in order, all on
        /// the same port.
        /// </summary>
        public static ILicenseManagerPlugin Create(string lmType, int port, string host = "127.0.0.1", params string[] triadHosts)
        {
            var server = new LicenseServerBase
            {
                ID = 1, Description = lmType, TimeZone = "UTC", ServerSideSampling = '1', LMHosts = new List<LMHostBase>(),
                IsTriad = triadHosts.Length > 0 ? '1' : '0', ClusterName = "C1"
            };
            foreach (var h in triadHosts.Length > 0 ? triadHosts : new[] { host })
                server.LMHosts.Add(new LMHostBase { ID = server.LMHosts.Count + 1, Hostname = h, Port = port });
            // The indexer throws KeyNotFoundException for a type that no loaded plug-in declares.
            var plugin = Initiators[lmType].CreatePlugin();
            plugin.Init(server, new AdditionalParams());
            return plugin;
        }

        public static ILicenseManagerAnalysis Query(ILicenseManagerPlugin plugin, out LicenseOutput output, Func<string, string> edit = null)
        {
            output = plugin.Executer.ExecuteLicenseOutput();
            // The edit receives the whole tool output as one string, and its result replaces the
            // stream, so the analyzer sees only the edited text.
            if (edit != null)
                output.OutputStream = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(edit(output.OutputStream.ReadToEnd()))));
            // Execution time and environment are stamped on the output before any analysis step
            // reads it.
            output.ExecutionTime = DateTime.UtcNow;
            output.ExecutionEnvironment = CommandExecutionEnvironment.License_Server;
            // PreAnalyze runs on the output before the template's Analyze sees it.
            plugin.Analyzer.PreAnalyze(output);
            return new LicenseManagerAnalyzerTemplate(plugin.Analyzer, null).Analyze(output, false);
        }

        public static ILicenseManagerAnalysis Query(ILicenseManagerPlugin plugin) => Query(plugin, out _);
    }
}
