/*
 * Runs the plug-in SDK end to end on a small test plug-in whose tool is a shell script. The
 * script's output flows through the command runner into a LicenseOutput, which the analyzer
 * template turns into an analysis. The tests also cover the byte position helpers on StreamReader,
 * the pre-analysis that reports whether the usage section is the same as on the previous call, the
 * feature key comparer, and how the status and duplicate-group enums turn into text and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using Xunit;

namespace PluginSdk.Tests
{
    public class PluginSdkTests
    {
        private static ILicenseManagerPlugin CreatePlugin(string toolPath, out TestLmType type)
        {
            type = new TestLmType();
            type.InitDefaultConfigItems();
            var plugin = new TestLmPlugin(type);
            // The type's config is set after the plug-in exists, as the server does on a config
            // change: the plug-in must see it (the dictionary is updated in place).
            type.InitConfigItems(new Dictionary<string, string> { { "tool_path", toolPath } });
            var server = new LicenseServerBase
            {
                Description = "test", TimeZone = "UTC",
                LMHosts = new List<LMHostBase> { new LMHostBase { Hostname = "127.0.0.1", Port = 27000 } }
            };
            plugin.Init(server, null);
            return plugin;
        }

        private static string WriteScript(string body)
        {
            // A GUID in the name keeps every script unique. The .exe ending is what the tool path
            // carries, while the file itself is a sh script.
            var path = Path.Combine(Path.GetTempPath(), "pluginsdk_" + Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Waits for chmod to finish, so the script is executable before any test runs it.
            System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        [Fact]
        public void CommandRunner_RunsTheToolAndTheAnalyzerReadsItsOutput()
        {
            // $3 is <port>@<host>.
            var tool = WriteScript("echo 'status: DOWN'\necho 'usage:'\necho 'featA joe ws1'\necho \"featB ann $3\"");
            var plugin = CreatePlugin(tool, out var type);
            Assert.Equal("TestLM", plugin.Config.TypeName);

            var output = plugin.Executer.ExecuteLicenseOutput();
            // OK means only that the tool ran. Its "status: DOWN" line is checked separately,
            // through the analysis.
            Assert.Equal(OutputStateKey.OK, output.Result.Key);
            Assert.Equal("127.0.0.1", output.Host);
            Assert.Equal("27000", output.Port);

            // The template wraps the plug-in's analyzer and turns the parsed output into an
            // analysis.
            var analysis = new LicenseManagerAnalyzerTemplate(plugin.Analyzer, null).Analyze(output, false);
            // "DOWN" parses to Down, which Enums_StoreTheCanonicalNameAndParseEverySpelling shows
            // is the name stored for that status.
            Assert.Equal(LicenseManagerStatus.Down, analysis.Header.Status);
            Assert.Equal(new[] { "featA", "featB" }, analysis.Features.Select(f => f.Name));
            Assert.Equal("joe", analysis.Features[0].ActiveLicenses[0].LicenseUser.UserName);
            // The script echoes its third argument, so the workstation is exactly the host and
            // port that the config built.
            Assert.Equal("27000@127.0.0.1", analysis.Features[1].ActiveLicenses[0].WorkstationName);
        }

        [Fact]
        public void CommandRunner_FailuresComeBackAsStatesNotExceptions()
        {
            // The tool does not exist, so starting it fails. The runner reports that as a state
            // with a message and throws nothing.
            var missing = CreatePlugin("/nonexistent/dir/lmtool.exe", out _);
            var failed = missing.Executer.ExecuteLicenseOutput();
            Assert.Equal(OutputStateKey.FAILED_EXECUTE, failed.Result.Key);
            Assert.False(string.IsNullOrEmpty(failed.Result.Message));

            // Output the analyzer cannot read becomes an ERROR analysis.
            var garbage = CreatePlugin(WriteScript("echo 'garbage line here now'"), out _);
            var output = garbage.Executer.ExecuteLicenseOutput();
            // That line has four words and is neither a status line nor "usage:", so the test
            // analyzer throws FormatException. The template turns this into the ERROR result
            // asserted below.
            var analysis = new LicenseManagerAnalyzerTemplate(garbage.Analyzer, null).Analyze(output, false);
            Assert.Equal(LicenseManagerStatus.ERROR, analysis.Header.Status);
            Assert.Equal(OutputStateKey.ANALYZE_ERROR, analysis.Header.StatusDescription.Key);
        }

        [Fact]
        public void PositionHelpers_ResumeAfterTheLastLineRead()
        {
            // Multi-byte text and CRLF: the position is in bytes, after the line terminator.
            var bytes = Encoding.UTF8.GetBytes("héllo wörld\r\nzweite Zeile\nthird\n");
            var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8);
            Assert.Equal("héllo wörld", reader.ReadLine());
            // The reader has buffered the whole stream by now, yet GetPosition still returns the
            // byte offset just past the line that was read.
            var position = reader.GetPosition();
            Assert.Equal(Encoding.UTF8.GetByteCount("héllo wörld\r\n"), position);
            Assert.Equal("zweite Zeile", reader.ReadLine());

            // Going back to byte 15 and reading again gives the second line once more, which shows
            // that the buffer is discarded.
            reader.SetPosition(position);
            Assert.Equal("zweite Zeile", reader.ReadLine());
            Assert.Equal("third", reader.ReadLine());
            // The IsNullOrEmpty extension on arrays is true for null and for empty arrays, and
            // false when there is an element.
            Assert.True(new string[0].IsNullOrEmpty() && ((string[])null).IsNullOrEmpty() && !new[] { "x" }.IsNullOrEmpty());
        }

        [Fact]
        public void PreAnalyze_ReportsSameUsageOnlyWhenTheUsageSectionIsUnchanged()
        {
            // /bin/true is only there so Init can build a command. These checks call the analyzer
            // directly.
            var plugin = CreatePlugin("/bin/true", out _);
            LicenseOutput Output(string text) => new LicenseOutput
            {
                // A process pipe is not seekable; PreAnalyze must cope with that.
                OutputStream = new StreamReader(new NonSeekableStream(Encoding.UTF8.GetBytes(text)))
            };

            var first = Output("status: UP\nusage:\nfeatA joe ws1\n");
            // This is the first call, so there is no earlier usage to compare with and the result
            // is never the same.
            Assert.False(plugin.Analyzer.PreAnalyze(first).IsSameUsage);
            // Rewound for the full analysis.
            Assert.Equal("status: UP", first.OutputStream.ReadLine());

            var headerChanged = Output("status: PARTIAL\nusage:\nfeatA joe ws1\n");
            var pre = plugin.Analyzer.PreAnalyze(headerChanged);
            // Only the header changed. The bytes after "usage:" are the same as last time, so the
            // usage counts as the same, and the new header is returned for use.
            Assert.True(pre.IsSameUsage);
            Assert.NotNull(pre.Header);

            // joe became ann in the usage section, so the usage differs.
            Assert.False(plugin.Analyzer.PreAnalyze(Output("status: UP\nusage:\nfeatA ann ws1\n")).IsSameUsage);
            // Resetting drops the remembered usage, so even repeating the last output counts as
            // new.
            plugin.Analyzer.ResetPreAnalyze();
            Assert.False(plugin.Analyzer.PreAnalyze(Output("status: UP\nusage:\nfeatA ann ws1\n")).IsSameUsage);
        }

        [Fact]
        public void FeatureKeyComparer_IgnoresVendorStringBeyond1000CharsAndTreatsNoneAsWildcard()
        {
            // Compares features by name, vendor, version, vendor string and duplicate group,
            // within the limits checked below.
            var comparer = new FeatureKeyComparer();
            Feature F(string vendorString, FLEXlmDupGroup? dupGroup) => new Feature { FeatureName = "f", Vendor = "v", Version = "1", VendorString = vendorString, DupGroup = dupGroup };

            var longText = new string('x', 1000);
            // The two strings differ only after character 1000, so they count as equal, and the
            // hash codes match as well, as a dictionary key needs.
            Assert.True(comparer.Equals(F(longText + "A", null), F(longText + "B", null)));
            Assert.Equal(comparer.GetHashCode(F(longText + "A", null)), comparer.GetHashCode(F(longText + "B", null)));
            Assert.False(comparer.Equals(F("a", null), F("b", null)));

            // None matches any duplicate group, and a missing group matches like None does. Two
            // different concrete groups do not match.
            Assert.True(comparer.Equals(F("a", FLEXlmDupGroup.None), F("a", FLEXlmDupGroup.USER)));
            Assert.True(comparer.Equals(F("a", FLEXlmDupGroup.Host), F("a", null)));
            Assert.False(comparer.Equals(F("a", FLEXlmDupGroup.Host), F("a", FLEXlmDupGroup.User)));

            // Truncate leaves null as null and returns strings no longer than the limit unchanged.
            Assert.Null(((string)null).Truncate(5));
            Assert.Equal("abc", "abcdef".Truncate(3));
            Assert.Equal("ab", "ab".Truncate(3));
        }

        [Fact]
        public void Enums_StoreTheCanonicalNameAndParseEverySpelling()
        {
            // Stored by name in the server's DB and compared there as text.
            Assert.Equal("DOWN", LicenseManagerStatus.Down.ToString());
            // Each status is written out in capitals, the form that is stored.
            Assert.Equal("UNKNOWN", LicenseManagerStatus.Unknown.ToString());
            Assert.Equal("PARTIAL", LicenseManagerStatus.Partial.ToString());
            // Ok and Up print the same "UP", and the spelling "HEALTHY" parses to Up, so several
            // spellings share one value.
            Assert.Equal("UP", LicenseManagerStatus.Ok.ToString());
            Assert.Equal(LicenseManagerStatus.Up, (LicenseManagerStatus)Enum.Parse(typeof(LicenseManagerStatus), "HEALTHY"));
            // 007 reports its successful query as FeaturesQueryFailed.
            Assert.Equal(OutputStateKey.OK, OutputStateKey.FeaturesQueryFailed);
            // DUP_GROUP=UHD parsed letter by letter.
            var dupGroup = "UHD".Select(c => (FLEXlmDupGroup)Enum.Parse(typeof(FLEXlmDupGroup), c.ToString(), true)).Aggregate((a, b) => a | b);
            // Their union is the user-host-display flag, which maps to the user-host stacking
            // checkout policy.
            Assert.Equal(FLEXlmDupGroup.UniqueBy_USER_HOST_DISPLAY, dupGroup);
            Assert.Equal(CheckoutPolicy.UserHostStacking, dupGroup.ToCheckoutPolicy());
        }

        /// <summary>
        /// A MemoryStream that reports it cannot seek, so PreAnalyze meets the same limits as with
        /// a process pipe.
        /// </summary>
        private class NonSeekableStream : MemoryStream
        {
            public NonSeekableStream(byte[] bytes) : base(bytes) { }
            public override bool CanSeek => false;
        }
    }
}
