/*
 * Exercises the "RLM", "GreenHills", "Licman", "RMS" and "Unmanaged" plugins through Host. Each
 * status test writes a state with a serving entry and an empty one, then checks features,
 * quantities, users, expiry and node status, including a port that is missing from the state. Two
 * tests feed log lines directly to ParseLogActions without touching the state. The last test
 * registers every loaded initiator into LMPluginsManager and checks which types get a
 * configuration control, first starting a private X display if none is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared.LicenseServerPlugin;
using Xunit;

namespace PluginsTools.Tests
{
    public class ToolPluginsTests
    {
        [Fact]
        public void Rlm_rlmstat_up_empty_and_down()
        {
            // Port 5053 serves test1 with count 5 and two checkouts, the first counting 2, plus an
            // uncounted viewer. Port 5054's server has no features, and port 5099 is absent.
            Host.State("{'rlm': [{'port': 5053, 'hosts': ['127.0.0.1'], 'isvs': [{'name': 'demo', 'port': 38123, 'features': [" +
                "{'name': 'test1', 'version': '1.0', 'count': 5, 'reservations': 0, 'expiry': '31-dec-2030', 'checkouts': [" +
                "{'user': 'joe', 'host': 'ws1', 'count': 2, 'handle': 65, 'start': 30}, {'user': 'ann', 'host': 'ws2', 'handle': 66, 'start': 5}]}," +
                "{'name': 'viewer', 'version': '2.0', 'uncounted': true, 'checkouts': []}]}]}," +
                "{'port': 5054, 'hosts': ['127.0.0.1'], 'isvs': [{'name': 'demo', 'port': 38124, 'features': []}]}]}");
            var up = Host.Query(Host.Create("RLM", "rlm_stat_path", "rlmutil", ("127.0.0.1", 5053)));
            Assert.Equal(LicenseManagerStatus.Up, up.Header.Status);
            var test1 = up.Feature("test1");
            // Three in use because the first checkout counts 2: 2 + 1 = 3.
            Assert.Equal(("1.0", 5, 3, "ann@ws2,joe@ws1"), (test1.Version, test1.Quantity, test1.NumberOfLicensesInUse, test1.Users()));
            Assert.Equal(2, test1.ActiveLicenses.Single(l => l.LicenseUser.UserName == "joe").NumOfLicenses);
            Assert.Equal(new DateTime(2030, 12, 31), test1.ExpirationDates[0].ExpirationDate.Value.Date);
            // An uncounted feature reports quantity -99.
            Assert.Equal(-99, up.Feature("viewer").Quantity);

            var empty = Host.Create("RLM", "rlm_stat_path", "rlmutil", ("127.0.0.1", 5054));
            Assert.Empty(Host.Query(empty).Features);
            // A server with no features still counts as Up by node status.
            Assert.Equal(LicenseManagerStatus.Up, Host.NodeStatus(empty));
            // rlmutil prints no "rlm status on" line for a server it cannot reach: no features, status not up
            var down = Host.Create("RLM", "rlm_stat_path", "rlmutil", ("127.0.0.1", 5099));
            Assert.Empty(Host.Query(down).Features);
            // Only asserts not Up, leaving the exact down status open.
            Assert.NotEqual(LicenseManagerStatus.Up, Host.NodeStatus(down));
        }

        [Fact]
        public void GreenHills_lic_find_licenses_up_empty_and_down()
        {
            // Checkout start values are minutes, so bob's 1500 is 25 hours, the 1d1h the assertion
            // below expects. The second entry on port 2010 has no licences.
            Host.State("{'ghs': [{'host': '127.0.0.1', 'port': 2009, 'ip': '127.0.0.1', 'licenses': [" +
                "{'product': 'MULTI', 'feature': 'multi_ide', 'installed': 5, 'expiration': 1924905600, 'checkouts': [" +
                "{'user': 'alice', 'ip': '10.0.0.5', 'start': 90}, {'user': 'bob', 'ip': '10.0.0.6', 'start': 1500}]}," +
                "{'product': 'COMPILER', 'feature': 'ccarm', 'installed': 2, 'checkouts': []}]}," +
                "{'host': '127.0.0.1', 'port': 2010, 'licenses': []}]}");
            var plugin = Host.Create("GreenHills", "lic_find_licenses_path", "lic_find_licenses", ("127.0.0.1", 2009));
            var up = Host.Query(plugin);
            Assert.Equal(LicenseManagerStatus.Up, up.Header.Status);
            var ide = up.Feature("multi_ide");
            // The workstation part of each user is the checkout's IP.
            Assert.Equal(("MULTI", 5, 2, "alice@10.0.0.5,bob@10.0.0.6"), (ide.ProductName, ide.Quantity, ide.NumberOfLicensesInUse, ide.Users()));
            Assert.Equal(new DateTime(2030, 12, 31), ide.ExpirationDates[0].ExpirationDate.Value.Date);
            // the start time is the execution time less the duration the tool prints (1d1h for bob)
            Assert.InRange(DateTime.UtcNow - ide.ActiveLicenses.Single(l => l.LicenseUser.UserName == "bob").LmStartTime, TimeSpan.FromHours(24.9), TimeSpan.FromHours(25.1));
            // A licence with no checkouts reports zero in use rather than being dropped.
            Assert.Equal(0, up.Feature("ccarm").NumberOfLicensesInUse);
            Assert.Equal(LicenseManagerStatus.Up, Host.NodeStatus(plugin));

            Assert.Empty(Host.Query(Host.Create("GreenHills", "lic_find_licenses_path", "lic_find_licenses", ("127.0.0.1", 2010))).Features);
            var down = Host.Create("GreenHills", "lic_find_licenses_path", "lic_find_licenses", ("127.0.0.1", 2099));
            // An unreachable port gives Error in the analysis header but Down by node status, so
            // the two paths are asserted separately.
            Assert.Equal(LicenseManagerStatus.Error, Host.Query(down).Header.Status);
            Assert.Equal(LicenseManagerStatus.Down, Host.NodeStatus(down));
        }

        [Fact]
        public void Licman_menu_input_up_and_down()
        {
            // The count 'unlimited' and the 'Node locked' type feed the CAM assertions below.
            Host.State("{'licman': {'server': 'lichost', 'licenses': [" +
                "{'key': 'SOLIDWORKS', 'version': '2018.0', 'serial': 'SN1', 'count': 5, 'type': 'Floating', 'start': '01-Oct-2017', 'end': '04-Sep-2030', " +
                "'checkouts': [{'user': 'alice', 'uid': 1001, 'procid': 4242, 'ws': 'ws1', 'start': 30}, {'user': 'bob', 'uid': 1002, 'procid': 4243, 'ws': 'ws2', 'start': 5}]}," +
                "{'key': 'CAM', 'version': '1.0', 'serial': 'SN2', 'count': 'unlimited', 'type': 'Node locked', 'start': '01-Jan-2020', 'end': '31-Dec-2030', 'checkouts': []}]}}");
            // Addressed by the host name lichost, matching the state's server, with port 0.
            var plugin = Host.Create("Licman", "licman_appl_path", "licman", ("lichost", 0));
            var up = Host.Query(plugin);
            Assert.Equal(LicenseManagerStatus.Up, up.Header.Status);
            var sw = up.Feature("SOLIDWORKS");
            Assert.Equal(("2018.0", 5, 2, "alice@ws1,bob@ws2"), (sw.Version, sw.Quantity, sw.NumberOfLicensesInUse, sw.Users()));
            // The checkout's handle is its procid 4242, and the server name comes from the state.
            Assert.Equal((4242, "lichost"), (sw.ActiveLicenses[0].Handle, sw.ActiveLicenses[0].ServerName));
            Assert.Equal(new DateTime(2030, 9, 4), sw.ExpirationDates[0].ExpirationDate.Value.Date);
            // An unlimited count becomes -99, and 'Node locked' maps to NodeLocked.
            Assert.Equal((-99, LicenseTypes.NodeLocked), (up.Feature("CAM").Quantity, up.Feature("CAM").LicenseType));

            // no licence in the tool's answer: the server is down
            Host.State("{'licman': {'down': true}}");
            // The same plugin is reused, so only the rewritten state differs between the two
            // queries.
            Assert.Equal(LicenseManagerStatus.Down, Host.Query(plugin).Header.Status);
        }

        [Fact]
        public void Rms_lsmon_up_empty_and_down()
        {
            // bob holds 2 tokens. FEAT2 has an empty version and a null expiry. The localhost
            // entry serves no features.
            Host.State("{'rms': [{'host': '127.0.0.1', 'features': [" +
                "{'name': 'FEAT1', 'version': '1.0', 'total': 10, 'start': '2024-01-01T00:00', 'expiry': '2030-12-31T23:59:59', 'clients': [" +
                "{'user': 'alice', 'host': 'ws1', 'start': 30}, {'user': 'bob', 'host': 'ws2', 'tokens': 2, 'start': 60}]}," +
                "{'name': 'FEAT2', 'version': '', 'total': 3, 'start': '2024-01-01T00:00', 'expiry': null, 'clients': []}]}," +
                "{'host': 'localhost', 'features': []}]}");
            var plugin = Host.Create("RMS", "rms_lsmon_path", "lsmon", ("127.0.0.1", 5093));
            var up = Host.Query(plugin);
            Assert.Equal(LicenseManagerStatus.Up, up.Header.Status);
            var feat1 = up.Feature("FEAT1");
            // Three in use: 1 for the first client plus 2 tokens for the second.
            Assert.Equal(("1.0", 10, 3, "alice@ws1,bob@ws2"), (feat1.Version, feat1.Quantity, feat1.NumberOfLicensesInUse, feat1.Users()));
            Assert.Equal(2, feat1.ActiveLicenses.Single(l => l.LicenseUser.UserName == "bob").NumOfLicenses);
            Assert.Equal(new DateTime(2030, 12, 31), feat1.ExpirationDates[0].ExpirationDate.Value.Date);
            // A null expiry maps to the permanent expiration date.
            Assert.Equal(Tools.PERMANENT_LICENSE_EXPIRATION_DATE, up.Feature("FEAT2").ExpirationDates[0].ExpirationDate);
            Assert.Equal(LicenseManagerStatus.Up, Host.NodeStatus(plugin));

            Assert.Empty(Host.Query(Host.Create("RMS", "rms_lsmon_path", "lsmon", ("localhost", 5093))).Features);
            // nohost appears in no state entry, so node status is Down.
            Assert.Equal(LicenseManagerStatus.Down, Host.NodeStatus(Host.Create("RMS", "rms_lsmon_path", "lsmon", ("nohost", 5093))));
        }

        [Fact]
        public void Unlicensed_reports_ok_without_running_anything()
        {
            // Runs with an empty config and port 0.
            var analysis = Host.Query(Host.Create("Unmanaged", new Dictionary<string, string>(), '0', null, ("127.0.0.1", 0)));
            // Unmanaged reports Ok, a different member from the Up the other plugins report, with
            // zero features.
            Assert.Equal((LicenseManagerStatus.Ok, 0), (analysis.Header.Status, analysis.Features.Count));
        }

        [Fact]
        public void Rlm_report_log_actions_and_denials()
        {
            // No Host.State call: log parsing reads only the lines given.
            var plugin = Host.Create("RLM", "rlm_stat_path", "rlmutil", ("127.0.0.1", 5053));
            // The ISV header yields no action but supplies the vendor demo for the lines after it.
            // Each line's own month/day and time set the action time.
            var actions = plugin.Analyzer.ParseLogActions(new DateTime(2024, 5, 14), new[] {
                "ISV: demo, version 12.4",
                "OUT test1 1.0 5 joe ws1 \"\" 2 2 0 41 0 1234 \"\" \"\" \"\" 05/13 10:20:00",
                "DENY test1 1.0 bob ws2 \"\" 1 -22 0 1235 05/13 10:21:00",
                "IN 1 test1 1.0 joe ws1 \"\" 2 0 0 41 05/13 10:25:00" }, "rlm", DateTime.MinValue);
            // The OUT and IN lines carry count 2 and become 2 licences; the DENY line becomes 1.
            Assert.Equal(new[] { "OUT demo test1 joe@ws1 2", "DENIED demo test1 bob@ws2 1", "IN demo test1 joe@ws1 2" },
                actions.Select(a => $"{a.ActionType} {a.Vendor} {a.FeatureName} {a.UserName}@{a.WorkstationName} {a.NumOfLicenses}"));
            // Denial code -22 maps to the message "All licenses in use".
            Assert.Equal((-22, "All licenses in use"), (actions[1].DenialMajorErr, actions[1].DenialErrorMsg));
            // The month, day and time come from the line; the year matches the reading date's.
            Assert.Equal(new DateTime(2024, 5, 13, 10, 20, 0), actions[0].ActionTimeUtc);
        }

        [Fact]
        public void Rms_usage_log_issue_denial_release()
        {
            var plugin = Host.Create("RMS", "rms_lsmon_path", "lsmon", ("127.0.0.1", 5093));
            // Issue, Denial and release map to OUT, DENIED and IN, with lower-case release
            // accepted. The v prefix is dropped from the version.
            var actions = plugin.Analyzer.ParseLogActions(new DateTime(2024, 5, 14), new[] {
                "1 lsrv 127.0.0.1 Mon May 13 10:20:00 2024 0 FEAT1 v1.0 Issue 0 0 alice ws1 ws1:0 2 0",
                "2 lsrv 127.0.0.1 Mon May 13 10:21:00 2024 0 FEAT1 v1.0 Denial 0 0 bob ws2 ws2:0 1 0",
                "3 lsrv 127.0.0.1 Mon May 13 10:25:00 2024 0 FEAT1 v1.0 release 0 0 alice ws1 ws1:0 2 0" }, "rms", DateTime.MinValue);
            Assert.Equal(new[] { "OUT FEAT1 1.0 alice@ws1 2", "DENIED FEAT1 1.0 bob@ws2 1", "IN FEAT1 1.0 alice@ws1 2" },
                actions.Select(a => $"{a.ActionType} {a.FeatureName} {a.FeatureVersion} {a.UserName}@{a.WorkstationName} {a.NumOfLicenses}"));
            // A Denial record is typed LicensesUnavailable and keeps its logged time.
            Assert.Equal((DenialType.LicensesUnavailable, new DateTime(2024, 5, 13, 10, 21, 0)), (actions[1].DenialType, actions[1].ActionTimeUtc));
        }

        [Fact]
        public void Initiators_create_the_config_controls_026_shows()
        {
            // the six descriptors of the server's plug-ins list, then as 026 ConfigurationForm.InitLicenseManagersPlugins registers them
            Assert.Equal(new[] { "FLEXlm", "GreenHills", "Licman", "RLM", "RMS", "Unmanaged" }, Host.Initiators.Keys.OrderBy(k => k));
            // The X display is started only when DISPLAY is unset, so an existing display is
            // reused.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // a WinForms control needs an X display under Mono: a private Xvfb, ended once this test process is gone
                var xvfb = Process.Start(new ProcessStartInfo("sh", "-c \"Xvfb -displayfd 1 -nolisten tcp & x=$!; " +
                    $"while kill -0 {Process.GetCurrentProcess().Id} 2>/dev/null; do sleep 1; done; kill $x\"") { UseShellExecute = false, RedirectStandardOutput = true });
                // The first stdout line is the display number. It is prefixed with ':' and passed
                // to TestDisplay.WaitUntilOpen, whose result is stored in DISPLAY.
                Environment.SetEnvironmentVariable("DISPLAY", TestDisplay.WaitUntilOpen(":" + xvfb.StandardOutput.ReadLine()));
            }
            var manager = new LMPluginsManager();
            // Each loaded plugin is registered three ways: as an initiator, as supported server
            // types for its descriptors, and with a config control for its type.
            foreach (var loaded in PluginsLoader<IPluginInitiator>.Instance.Plugins)
            {
                manager.AddPluginInitiator(loaded.Plugin);
                manager.AddSupportedLicenseServerType(loaded.PluginDescriptors, loaded.Plugin.LicenseManagerType);
                manager.AddLicenseServerTypeConfigControl(loaded.Plugin.LicenseManagerType, loaded.Plugin);
            }
            // Five types get a control. Unmanaged has none, but it is still registered as an
            // initiator, as the final assertion checks.
            Assert.Equal(new[] { "FLEXlm:FlexlmTypeConfigControl", "GreenHills:GreenHillsLicenseServerTypeConfigControl", "Licman:LicmanTypeConfigControl",
                "RLM:RLMTypeConfigControl", "RMS:RMSTypeConfigControl" },
                manager.SupportedTypesConfigControls.Select(c => $"{c.Key}:{c.Value.GetType().Name}").OrderBy(c => c));
            Assert.Contains("Unmanaged", manager.PluginInitiators.Keys);
        }
    }
}
