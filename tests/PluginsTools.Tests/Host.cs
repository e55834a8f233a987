/*
 * Provides the shared harness for the tool plugin tests. It finds the repository root, loads the
 * plugin initiators once from the server's plugin list, and builds, queries and status-checks
 * plugins in the order the server uses. State points the tools at a single temp file shared by
 * every test through LMTOOLS_STATE. Create builds a plugin that Query and NodeStatus then run.
 * Feature and Users are extension helpers that pick a feature by name and render its checkouts as
 * sorted user@workstation pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using log4net;
using SeltaNo.Shared.LicenseServerPlugin;
using Xunit;

// The stand-in tools share one state file named by LMTOOLS_STATE, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PluginsTools.Tests
{
    // The plug-ins as the server wires them (037 LMsSupervisor.InitLicenseManagersPlugins/LoadLMHandler, LMHandler):
    // the server's plug-ins list (paths pointed at this folder) through PluginsLoader, one initiator per descriptor,
    // config items into the type, CreatePlugin, SetLogger, Init, execute, PreAnalyze, analyze through the template.
    static class Host
    {
        /// <summary>
        /// Static fields initialise in textual order, so Repo is set before Tools and before Load,
        /// which both read it. Reordering these fields would break that.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public static readonly string Tools = Path.Combine(Repo, "stubs", "lmtools");
        public static readonly Dictionary<string, IPluginInitiator> Initiators = Load();
        /// <summary>
        /// Created once per test process; every State call overwrites it.
        /// </summary>
        static readonly string StateFile = Path.GetTempFileName();
        /// <summary>
        /// Incremented on each Create, so every plugin gets a distinct server ID and logger ID.
        /// </summary>
        static int _serverId;

        static string FindRepo()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries' folder until one contains stubs/lmtools/rlmutil,
            // taken as the repository root.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "lmtools", "rlmutil")))
                dir = dir.Parent;
            return dir.FullName;
        }

        static Dictionary<string, IPluginInitiator> Load()
        {
            var list = Path.GetTempFileName();
            // Rewrites each relative plugins/ path in the server's list to the test output folder.
            // Combining with "x" and trimming it leaves that folder with a trailing separator.
            File.WriteAllText(list, File.ReadAllText(Path.Combine(Repo, "037_BravaTiaServer", "LicenseServerPlugin.xml"))
                .Replace("path=\"plugins/", "path=\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x").TrimEnd('x')));
            var initiators = new Dictionary<string, IPluginInitiator>();
            // A loaded plugin can register several descriptors, and each maps to the same
            // initiator. A repeated descriptor overwrites the earlier one.
            foreach (var loaded in PluginsLoader<IPluginInitiator>.Instance.LoadPlugins(list))
                foreach (var descriptor in loaded.PluginDescriptors)
                    initiators[descriptor] = loaded.Plugin;
            return initiators;
        }

        /// <summary>Writes the stand-ins' state (JSON, ' for ") and points LMTOOLS_STATE at it.</summary>
        public static string State(string json)
        {
            // Replaces every single quote with a double quote, so the tests can write JSON inside
            // C# strings without escaping.
            File.WriteAllText(StateFile, json.Replace('\'', '"'));
            Environment.SetEnvironmentVariable("LMTOOLS_STATE", StateFile);
            return StateFile;
        }

        /// <summary>
        /// Shortcut for tools that take one config item, the tool's path inside Tools. It uses no
        /// triad and the default additional parameters.
        /// </summary>
        public static ILicenseManagerPlugin Create(string lmType, string configName, string tool, params (string host, int port)[] hosts) =>
            Create(lmType, new Dictionary<string, string> { { configName, Path.Combine(Tools, tool) } }, '0', null, hosts);

        public static ILicenseManagerPlugin Create(string lmType, Dictionary<string, string> config, char isTriad, AdditionalParams additional,
            params (string host, int port)[] hosts)
        {
            var initiator = Initiators[lmType];
            // The initiator is shared per type, so each call resets its config items before the
            // plugin is created.
            initiator.LicenseManagerType.InitConfigItems(config);
            var plugin = initiator.CreatePlugin();
            // The server runs in UTC with server-side sampling on. Hosts get IDs 1 to n in the
            // order given, so LMHosts[0] is the first pair passed in.
            var server = new LicenseServerBase
            {
                ID = ++_serverId, Description = lmType, LicenseManagerType = lmType, TimeZone = "UTC", ServerSideSampling = '1', IsTriad = isTriad,
                LMHosts = hosts.Select((h, i) => new LMHostBase { ID = i + 1, Hostname = h.host, Port = h.port }).ToList()
            };
            // The logger ID must be in the log4net thread context before SetLogger and Init run.
            ThreadContext.Properties[LicenseManagerPlugin.SERVER_ID_PROPERTY] = LicenseManagerPlugin.GenerateLoggerID("tools", server.ID);
            plugin.SetLogger(LogManager.GetLogger("tools"));
            // as 037 LMsSupervisor.GetPluginAdditionalParams fills them (no token feature, no mappings, no licensed vendors)
            plugin.Init(server, additional ?? new AdditionalParams { FeatureVendorMapping = new Dictionary<string, string>(), BravaTiaLicensedVendorsToMultiplePools = new List<string>() });
            return plugin;
        }

        public static ILicenseManagerAnalysis Query(ILicenseManagerPlugin plugin)
        {
            var output = plugin.Executer.ExecuteLicenseOutput();
            // Stamped after the tool returns and before PreAnalyze. Start times derived from
            // printed durations are measured from this value.
            output.ExecutionTime = DateTime.UtcNow;
            output.ExecutionEnvironment = CommandExecutionEnvironment.License_Server;
            plugin.Analyzer.PreAnalyze(output);
            return new LicenseManagerAnalyzerTemplate(plugin.Analyzer, null).Analyze(output, false);
        }

        public static LicenseManagerStatus NodeStatus(ILicenseManagerPlugin plugin)
        {
            // Only the first host is checked. Its name and port form the node handed to
            // ParseNodeStatus along with the raw status output.
            var host = plugin.Config.BaseServer.LMHosts[0];
            return plugin.Analyzer.ParseNodeStatus(plugin.Executer.ExecuteStatus(), new LicenseManagerNode { ServerName = host.Hostname, Port = host.Port }, null);
        }

        /// <summary>
        /// Single throws when the name is missing or appears twice, which fails the test.
        /// </summary>
        public static ILicenseManagerFeature Feature(this ILicenseManagerAnalysis analysis, string name) => analysis.Features.Single(f => f.Name == name);

        public static string Users(this ILicenseManagerFeature feature) =>
            string.Join(",", feature.ActiveLicenses.Select(l => $"{l.LicenseUser.UserName}@{l.WorkstationName}").OrderBy(u => u));
    }
}
