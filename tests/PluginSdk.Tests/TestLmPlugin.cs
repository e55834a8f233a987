/*
 * Defines a minimal test plug-in. Its server type declares a single config item, the tool path.
 * Its config turns that path into one command for the server's first host. Its analyzer reads the
 * tool's text output line by line. The plug-in class wires these pieces in through the base
 * class's factory overrides, and the commander uses the base behaviour unchanged. The pre-analysis
 * hook only finds where the usage section starts, and the base class then compares from there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace PluginSdk.Tests
{
    // A minimal plug-in wired the way real ones are: its type holds the tool path, its config builds
    // "<tool_path> status -c <port>@<host>", and its analyzer reads the output
    //   status: UP                 (header; may change without changing usage)
    //   usage:                     (start of the usage section)
    //   <feature> <user> <host>    (one session per line)
    class TestLmType : LicenseServerType
    {
        public override string Type => "TestLM";
        public override bool SupportsAdministration => false;
        /// <summary>
        /// Registers tool_path with an empty default. CreatePlugin in the tests replaces it with
        /// the real path after the plug-in exists.
        /// </summary>
        public override void InitDefaultConfigItems()
        {
            _configNames.Add("tool_path");
            _configValues.Add("tool_path", "");
        }
    }

    class TestLmPlugin : LicenseManagerPlugin
    {
        public TestLmPlugin(LicenseServerType type) : base(type) { }
        protected override LicenseManagerCommander CreateLicenseManagerCommander() => new TestLmCommander();
        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer() => new TestLmAnalyzer();
        protected override LicenseManagerConfig CreateLicenseManagerConfig() => new TestLmConfig();
        /// <summary>
        /// Usage statistics are kept per feature.
        /// </summary>
        public override FeatureStatisticSupport FeatureUsageStatisticsSupport => new FeatureStatisticSupport(FeatureLevelKeyType.Feature);
    }

    class TestLmConfig : LicenseManagerConfig
    {
        public override bool SupportsLicenseRemoval => false;
        public override bool SupportInsertNewSessionInCompletion(string vendor) => false;
        /// <summary>
        /// Uses only the first host. The tool path is split into folder and file name, because the
        /// command info keeps them apart.
        /// </summary>
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            var host = baseServer.LMHosts[0];
            _outputCommands.Commands.Add(new LicenseManagerCommandInfo
            {
                FilePath = Path.GetDirectoryName(_config["tool_path"]),
                FileName = Path.GetFileName(_config["tool_path"]),
                Arguments = $"status -c {host.Port}@{host.Hostname}"
            });
        }
    }

    class TestLmCommander : LicenseManagerCommander { }

    class TestLmAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// Reads the whole stream. A line starting with "status:" sets the header status from its
        /// second word. Any three-word line becomes a new feature with one session, so a repeated
        /// feature name produces a separate entry. "usage:" is skipped, and anything else throws
        /// FormatException, which the test expects to end as an ERROR analysis.
        /// </summary>
        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            var analysis = new LicenseManagerAnalysis();
            string line;
            while ((line = licenseOutput.OutputStream.ReadLine()) != null)
            {
                var words = line.Split(' ');
                if (line.StartsWith("status:"))
                    analysis.Header.Status = (LicenseManagerStatus)Enum.Parse(typeof(LicenseManagerStatus), words[1]);
                else if (words.Length == 3)
                {
                    var feature = new LicenseManagerFeature { Name = words[0] };
                    ILicenseInUse session = new LicenseUsage { LicenseUser = new User(words[1]), WorkstationName = words[2] };
                    feature.ActiveLicenses.Add(session);
                    analysis.Features.Add(feature);
                }
                else if (line != "usage:")
                    throw new FormatException("unexpected line: " + line);
            }
            return analysis;
        }

        /// <summary>
        /// Reads up to the "usage:" line and records the byte position right after it, where the
        /// usage section begins. It leaves the header untouched and returns false when no such line
        /// exists.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            string line;
            while ((line = licenseOutput.OutputStream.ReadLine()) != null)
            {
                if (line == "usage:")
                {
                    // GetPosition gives the bytes consumed through the line terminator, not the
                    // position of the reader's buffer.
                    usageBytePosition = licenseOutput.OutputStream.GetPosition();
                    return true;
                }
            }
            return false;
        }
    }
}
