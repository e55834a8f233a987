/*
 * Runs each vendor-tool plug-in through Host against the shared state file and checks what the
 * analysis reports. The constructor and Dispose both reset the state, so each test starts from
 * state.json and leaves it that way even when an assertion fails. Theories cover every type for
 * normal output, a down server and no checkouts. Facts cover single types: removing a program,
 * picking the parser by version line, cluster failover, triad master selection, altered output
 * layouts, feature-name matching, and parsing of logs and denials. Tests change behaviour either
 * through the state file or by editing the tool output before analysis.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using Xunit;

namespace PluginsVendorTools.Tests
{
    // One class: the tests share the stand-ins' state file, so they run one after the other.
    public class VendorToolPluginsTests : IDisposable
    {
        /// <summary>
        /// Runs before each test, since xUnit creates a new instance of the class for every test
        /// case.
        /// </summary>
        public VendorToolPluginsTests() => Host.ResetState();
        /// <summary>
        /// Runs after each test, whether it passed or failed, so one test's state edits do not
        /// reach the next.
        /// </summary>
        public void Dispose() => Host.ResetState();

        // 016 keeps its header DOWN even with features; MathLM knows no expiry, SlickEdit's are permanent.
        [Theory]
        [InlineData("SPLM", 0, "SPLMENG", null, "2030-12-31", 10, "ws1", 1, LicenseManagerStatus.DOWN)]
        [InlineData("LMX", 6200, "SOLVER", "2.0", "2030-12-31", 5, "ws1", 2, LicenseManagerStatus.UP)]
        [InlineData("LSDYNA", 31010, "MPPDYNA", null, "2030-12-31", 128, "ws1", 12, LicenseManagerStatus.UP)]
        [InlineData("CodeMeter", 0, "700", "3-1234567", "2030-12-31", 5, "10.0.0.5", 1, LicenseManagerStatus.UP)]
        [InlineData("OLicense", 0, "ModA", "5.0-5.9", "2030-12-31", 10, "ws1", 2, LicenseManagerStatus.UP)]
        [InlineData("LUM", 0, "CATIA", "5.0", "2030-12-31", 10, "ws1", 1, LicenseManagerStatus.UP)]
        [InlineData("SlickEdit", 27100, "SE_PRO", "28", "9999-01-01", 10, "ws1", 1, LicenseManagerStatus.UP)]
        [InlineData("DSLS", 4084, "MDG", "5", "2030-12-31", 10, "ws1", 1, LicenseManagerStatus.UP)]
        [InlineData("MathLM", 0, "Mathematica", null, null, 10, "ws1", 1, LicenseManagerStatus.UP)]
        [InlineData("EplanLM", 0, "ELECTRIC P8", null, "2030-12-31", 10, "ws1", 1, LicenseManagerStatus.UP)]
        [InlineData("BetaLM", 27001, "ANSA", null, "2030-12-31", 10, "ws1", 1, LicenseManagerStatus.UP)]
        public void Query_ReportsFeaturesTotalsExpiriesAndCheckouts(string lmType, int port, string feature, string version, string expiry,
            int total, string workstation, int inUse, LicenseManagerStatus status)
        {
            var analysis = Host.Query(Host.Create(lmType, port));

            Assert.Equal(status, analysis.Header.Status);
            // Single also checks that the feature appears exactly once.
            var f = analysis.Features.Single(x => x.Name == feature);
            // Null and empty versions compare equal, so a type that reports no version passes with
            // a null expectation.
            Assert.Equal(version ?? "", f.Version ?? "");
            Assert.Equal(total, f.Quantity);
            // Only the first expiration date is checked; a null expiry expects that entry to carry
            // no date at all.
            Assert.Equal(expiry, f.ExpirationDates[0].ExpirationDate?.ToString("yyyy-MM-dd"));
            // Only rows with a workstation count as checkouts; any other rows in ActiveLicenses
            // are ignored here.
            var checkouts = f.ActiveLicenses.Where(u => u.WorkstationName != null).ToList();
            Assert.Equal(inUse, checkouts.Sum(u => u.NumOfLicenses));
            // UserName is trimmed before comparing, so padding around the name does not fail the
            // match.
            Assert.Contains(checkouts, u => u.LicenseUser.UserName.Trim() == "alice" && u.WorkstationName == workstation);
        }

        // Tools without a host argument (splm, cmu, olixtool) read "down" from the state; the others get an unknown host.
        // 016, 030 and 043 have no error path: no features, their header as it is (not checked for 030 and 043).
        [Theory]
        [InlineData("SPLM", 0, LicenseManagerStatus.UNKNOWN, null)]
        [InlineData("LMX", 6200, LicenseManagerStatus.Error, "Could not connect to license server 6200@nohost")]
        [InlineData("LSDYNA", 31010, LicenseManagerStatus.Offline, null)]
        [InlineData("CodeMeter", 0, null, null)]
        [InlineData("OLicense", 0, LicenseManagerStatus.ERROR, "Data analysis failed")]
        [InlineData("LUM", 0, LicenseManagerStatus.Unknown, "There are no active license servers")]
        [InlineData("SlickEdit", 27100, LicenseManagerStatus.DOWN, "No features found")]
        [InlineData("DSLS", 4084, LicenseManagerStatus.Error, "Connection Error")]
        [InlineData("MathLM", 0, LicenseManagerStatus.Unknown, null)]
        [InlineData("EplanLM", 0, null, null)]
        [InlineData("BetaLM", 27001, LicenseManagerStatus.Down, "Cannot connect to license server 27001@nohost")]
        public void ServerDown_NoFeaturesAndTheFailure(string lmType, int port, LicenseManagerStatus? status, string message)
        {
            // Each edit puts a down flag in front of a different anchor in state.json; an anchor
            // that is not present leaves the state unchanged.
            Host.EditState("\"issued\": \"2024-01-01\", \"expiry\"", "\"down\": true, \"issued\": \"2024-01-01\", \"expiry\"");
            Host.EditState("\"version\": \"7.10\"", "\"down\": true, \"version\": \"7.10\"");
            Host.EditState("{\"host\": \"127.0.0.1\", \"port\": 8080", "{\"down\": true, \"host\": \"127.0.0.1\", \"port\": 8080");

            // The host nohost is passed so that tools taking a host argument get a host they
            // cannot reach.
            var analysis = Host.Query(Host.Create(lmType, port, "nohost"));

            Assert.Empty(analysis.Features);
            // A null status or message in the row skips that check.
            if (status != null)
                Assert.Equal(status, analysis.Header.Status);
            if (message != null)
                Assert.Contains(message, analysis.Header.StatusDescription.Message);
        }

        [Theory]
        [InlineData("SPLM", 0)] [InlineData("LMX", 6200)] [InlineData("LSDYNA", 31010)] [InlineData("CodeMeter", 0)]
        [InlineData("OLicense", 0)] [InlineData("LUM", 0)] [InlineData("SlickEdit", 27100)] [InlineData("DSLS", 4084)]
        [InlineData("MathLM", 0)] [InlineData("EplanLM", 0)] [InlineData("BetaLM", 27001)]
        public void NoCheckouts_FeaturesWithoutUsers(string lmType, int port)
        {
            // Empties every checkouts array. The pattern stops at the first closing bracket, so
            // for example "checkouts": [{...}, {...}] becomes "checkouts": [].
            System.IO.File.WriteAllText(Host.State, Regex.Replace(System.IO.File.ReadAllText(Host.State), @"""checkouts"": \[[^\]]*\]", "\"checkouts\": []"));

            var analysis = Host.Query(Host.Create(lmType, port));

            Assert.NotEmpty(analysis.Features);
            // A feature passes with either a null or an empty ActiveLicenses list; the feature
            // name is the failure message.
            Assert.All(analysis.Features, f => Assert.True(f.ActiveLicenses == null || f.ActiveLicenses.Count == 0, f.Name));
        }

        // The status commands of 019, 030, 033 and 040 run and their nodes are up.
        [Theory]
        [InlineData("LMX", 6200)] [InlineData("CodeMeter", 0)] [InlineData("SlickEdit", 27100)] [InlineData("DSLS", 4084)]
        public void StatusCommand_RunsAndTheNodeIsUp(string lmType, int port)
        {
            var plugin = Host.Create(lmType, port);
            // Runs the plug-in's status command for the single LM host built by Create.
            var status = plugin.Executer.ExecuteStatus();

            Assert.Equal(BravaTia.LicenseManager.Plugin.Common.Enums.OutputStateKey.OK, status.Result.Key);
            // The node passed in matches the host and port given to Create.
            Assert.Equal(LicenseManagerStatus.UP, plugin.Analyzer.ParseNodeStatus(status, new LicenseManagerNode { ServerName = "127.0.0.1", Port = port }, null));
        }

        [Fact]
        public void LsDyna_RemovedProgramIsGoneInTheNextQuery()
        {
            var plugin = Host.Create("LSDYNA", 31010);
            // Features[0] is the feature the test works on; alice's entry there is what both
            // removals target.
            var alice = Host.Query(plugin).Features[0].ActiveLicenses.Single(u => u.LicenseUser.UserName == "alice");

            var removed = plugin.Executer.ExecuteRemoveLicense(alice, "MPPDYNA", CheckoutPolicy.Normal, null);
            // The second removal targets the same entry, which the first one has already removed
            // from the state, so it has to fail.
            var again = plugin.Executer.ExecuteRemoveLicense(alice, "MPPDYNA", CheckoutPolicy.Normal, null);

            Assert.True(removed.Succeded, removed.Message);
            // The next query reads the state again, and only bob is left.
            Assert.Equal("bob", Host.Query(plugin).Features[0].ActiveLicenses.Single().LicenseUser.UserName);
            Assert.False(again.Succeded);
            Assert.Equal("License server cannot find '1234@ws1'", again.Message);
        }

        // cmu's "Version X.YY of" line picks the parser, behind cmd.exe's own "[Version ...]" banner.
        [Theory]
        [InlineData("7.10")]
        [InlineData("6.50")]
        public void CodeMeter_OutputGenerationChosenByVersionLine(string version)
        {
            // Replaces the version the tool reports; with 7.10 the state is left unchanged, so
            // both rows go through the same query.
            Host.EditState("\"version\": \"7.10\"", $"\"version\": \"{version}\"");

            var analysis = Host.Query(Host.Create("CodeMeter", 0));

            // new Version("6.50") has minor part 50, so the header has to carry the version
            // exactly as the tool's line gives it.
            Assert.Equal(new Version(version), analysis.Header.Version);
            Assert.Equal(LicenseManagerStatus.UP, analysis.Header.Status);
            var f = analysis.Features.Single();
            // A tuple comparison checks vendor, quantity and licences in use in one assertion.
            Assert.Equal(("Ptc", 5, 1), (f.Vendor, f.Quantity, f.NumberOfLicensesInUse));
            Assert.Equal("alice", f.ActiveLicenses.Single().LicenseUser.UserName);
        }

        // Cluster C1 lists lum1 and 127.0.0.1; the serving one is queried, and after a failover the other one.
        [Fact]
        public void Lum_ClusterQueriesTheServingHostsEveryRun()
        {
            var plugin = Host.Create("LUM", 0, "127.0.0.1", "lum1", "127.0.0.1");

            var first = Host.Query(plugin);
            // Puts lum1 into the first server entry of the state, so the second query runs against
            // a different serving host.
            Host.EditState("\"servers\": [{\"host\": \"127.0.0.1\"", "\"servers\": [{\"host\": \"lum1\"");
            var afterFailover = Host.Query(plugin);

            Assert.Equal("alice", first.Features.Single().ActiveLicenses.Single().LicenseUser.UserName);
            Assert.Equal("alice", afterFailover.Features.Single().ActiveLicenses.Single().LicenseUser.UserName);
        }

        // Triad: nohost does not answer, 127.0.0.2 is not the master, 127.0.0.1 is.
        [Fact]
        public void BetaLm_TriadQueriesTheFirstHostThatAnswersAsMaster()
        {
            // host is null because the triad list supplies all three hosts; output is returned so
            // the test can check which host answered.
            var analysis = Host.Query(Host.Create("BetaLM", 27001, null, "nohost", "127.0.0.2", "127.0.0.1"), out var output);

            // output.Host is the host the executer ran the query against.
            Assert.Equal("127.0.0.1", output.Host);
            Assert.Equal(LicenseManagerStatus.Up, analysis.Header.Status);
            Assert.Equal("CAE", analysis.Features.Single(f => f.Name == "ANSA").ParentPackage.Name);
        }

        // A user whose host has no "(:0)" suffix, and package rows that keep the issue date in the name's column.
        [Fact]
        public void BetaLm_UserWithoutDisplayAndIssueDateBesideThePackageName()
        {
            // Removes every "(:0)" suffix, and on lines that begin with CAE followed by spaces it
            // removes the "| " after them, so the issue date joins the name's column.
            var analysis = Host.Query(Host.Create("BetaLM", 27001), out _,
                text => Regex.Replace(text.Replace("(:0)", ""), @"^(CAE +)\| ", "$1", RegexOptions.Multiline));

            Assert.Equal(LicenseManagerStatus.Up, analysis.Header.Status);
            var ansa = analysis.Features.Single(f => f.Name == "ANSA");
            Assert.Equal("ws1", ansa.ActiveLicenses.Single().WorkstationName);
            Assert.Equal("2030-12-31", ansa.ExpirationDates[0].ExpirationDate?.ToString("yyyy-MM-dd"));
        }

        // "Mathematica" starts "Mathematica Student" too: a session goes to the longest name it starts with.
        [Fact]
        public void MathLm_SessionGoesToTheLongestFeatureNameItStartsWith()
        {
            // Inserts a "Mathematica Student" feature with one checkout by bob ahead of
            // "Mathematica". The anchor includes a newline and three spaces, so it has to match
            // state.json's layout exactly.
            Host.EditState("\"features\": [\n   {\"name\": \"Mathematica\"", "\"features\": [\n   {\"name\": \"Mathematica Student\", \"version\": \"Student\", \"total\": 5, " +
                "\"checkouts\": [{\"user\": \"bob\", \"host\": \"ws2\", \"handle\": 4, \"start\": 30}]},\n   {\"name\": \"Mathematica\"");
            var analysis = Host.Query(Host.Create("MathLM", 0));

            Assert.Equal("bob", analysis.Features.Single(f => f.Name == "Mathematica Student").ActiveLicenses.Single().LicenseUser.UserName.Trim());
            Assert.Equal("alice", analysis.Features.Single(f => f.Name == "Mathematica").ActiveLicenses.Single().LicenseUser.UserName.Trim());
        }

        // "<tool>": the denials the tool itself prints (LM-X lists them in its XML). Denials are listed as user@host.
        [Theory]
        [InlineData("LMX", 6200, true, "<tool>", "carol@ws3")]
        [InlineData("LMX", 6200, false, "[2024-05-13 09:30:00] CHECKOUT by alice@ws1 [10.0.0.5]: SOLVER (2 licenses)\n[2024-05-13 10:30:00] CHECKIN by alice@ws1 [10.0.0.5]: SOLVER (2 licenses)", "OUT:alice@ws1,IN:alice@ws1")]
        [InlineData("LSDYNA", 31010, false, "[Mon May 13 09:30:00 2024][1234] LIC: alice 1@ws1 MPPDYNA started\n[Mon May 13 09:31:00 2024][1235] LIC: carol 1@ws3 MPPDYNA queued", "OUT:alice@ws1,DENIED:carol@ws3")]
        [InlineData("LSDYNA", 31010, false, "[Fri May 3 09:30:00 2024][1234] LIC: alice 1@ws1 MPPDYNA started", "OUT:alice@ws1")]
        [InlineData("LUM", 0, true, "Sequence     : 12 Event Type: 3\nTime Stamp   : May 13 2024 09:40:00 Event Subtype: 1\nServer Name  : Network License Server: ip:127.0.0.1\nVendor Name  : IBM\nProduct Name : CATIA \nVersion      : 5.0 Group\nMessage      : No licenses available.\nUser  Id: carol\nNode  Id: ws3\nAmount (  1): 1\n---------------------------------------------------------------------------", "carol@ws3")]
        [InlineData("DSLS", 4084, true, "2024/05/13 09:40:00:000 W LICENSESERV MDG-5 not granted, no more available license ( from client ws3 (4A5B-1234|carol|carol|/opt/catia))", "carol@ws3")]
        [InlineData("BetaLM", 27001, false, "ANSA|alice@ws1(:0)|1.0|Mon May 13 09:30:00 2024|Mon May 13 10:30:00 2024\nANSA|carol@ws3|1.0|Mon May 13 09:40:00 2024:All licenses in use", "OUT:alice@ws1,IN:alice@ws1,DENIED:carol@ws3")]
        public void LogsAndDenials(string lmType, int port, bool denials, string text, string expected)
        {
            var plugin = Host.Create(lmType, port);
            // For "<tool>" rows the input is the tool's own output instead of the log text given
            // in the row.
            if (text == "<tool>")
                text = plugin.Executer.ExecuteLicenseOutput().OutputStream.ReadToEnd();

            // Denial rows pass the text to ParseDenials as a whole; log rows are split on '\n' and
            // passed to ParseLogActions one line per entry.
            var actions = denials
                ? plugin.Analyzer.ParseDenials(DateTime.UtcNow, TimeZoneInfo.Utc, text)
                : plugin.Analyzer.ParseLogActions(DateTime.UtcNow, text.Split('\n'), lmType, DateTime.MinValue);

            // Denials render as user@host and log actions as TYPE:user@host, joined by commas in
            // parse order; for example, the queued log line renders as DENIED:carol@ws3.
            Assert.Equal(expected, string.Join(",", actions.Select(a => (denials ? "" : a.ActionType + ":") + $"{a.UserName}@{a.WorkstationName}")));
            // Every parsed time has to fall after the year 2000, so a timestamp left at a default
            // value fails here.
            Assert.All(actions, a => Assert.True(a.ActionTimeUtc.Year > 2000, a.ActionTimeStr));
        }
    }
}
