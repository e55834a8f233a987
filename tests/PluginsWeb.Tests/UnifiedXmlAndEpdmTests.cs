/*
 * Drives the license-manager plug-ins for generic agent XML and for SOLIDWORKS PDM through Host.
 * Host creates a plug-in by type name and port, then runs its analyzer on text or its query on the
 * live source. Each test checks the analysis header status first, then the features and the
 * sessions under them. The EPDM test also queries an unreachable database before it analyzes
 * status lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;
using Xunit;

namespace PluginsWeb.Tests
{
    // UnifiedXml (025) analyzes the XML a generic agent sends; EPDM (038) queries SOLIDWORKS PDM's SQL Server, which
    // can't be had here, so its analyzer is fed the commander's "status:" lines written below.
    public class UnifiedXmlAndEpdmTests
    {
        [Fact]
        public void UnifiedXml_AgentXmlGivesFeaturesAndSessions_MalformedXmlIsAnAnalyzeError()
        {
            // The port is 0 because this test only analyzes text it passes in.
            var plugin = Host.Create("BravaTia Generic", 0);
            // 1736157600000 ms = 2025-01-06 10:00 UTC.
            var analysis = Host.Analyze(plugin, Host.Text(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<SERVER name=\"agent1\" port=\"0\" request_time_utc=\"1736157600000\" server_status=\"ok\">\n" +
                "<FEATURE name=\"Solver\" inuse=\"3\" total=\"10\" vendor=\"acme\" version=\"2.0\" exp_date_utc=\"permanent\" license_type=\"Floating\">\n" +
                "<USER name=\"joe\" workstation=\"ws1\" start_time_utc=\"1736150400000\" number_of_lics=\"2\" linger_time=\"0\" borrowed=\"false\"/>\n" +
                "<USER name=\"ann\" workstation=\"ws2\" start_time_utc=\"1736154000000\" number_of_lics=\"1\" linger_time=\"0\" borrowed=\"true\"/>\n" +
                "</FEATURE>\n</SERVER>\n"));
            Assert.Equal(LicenseManagerStatus.Success, analysis.Header.Status);
            Assert.Equal(new DateTime(2025, 1, 6, 10, 0, 0), analysis.Header.RequestTimeUtc);
            var solver = analysis.Features.Single();
            Assert.Equal(("Solver", "acme", 10, 3), (solver.Name, solver.Vendor, solver.Quantity, solver.NumberOfLicensesInUse));
            Assert.Equal(new[] { "joe@ws1:2:0", "ann@ws2:1:1" },
                solver.ActiveLicenses.Select(l => $"{l.LicenseUser.UserName}@{l.WorkstationName}:{l.NumOfLicenses}:{l.Borrowed}"));
            // joe's start_time_utc is 7,200,000 ms before the request time, so his session starts
            // at 08:00, two hours before 10:00.
            Assert.Equal(new DateTime(2025, 1, 6, 8, 0, 0), solver.ActiveLicenses[0].LmStartTime);

            var broken = Host.Analyze(plugin, Host.Text(
                "<SERVER name=\"agent1\" port=\"0\" request_time_utc=\"1736157600000\" server_status=\"ok\">\n<FEATURE name=\"Solver\" total=\"x\"\n"));
            // The document breaks off inside an unclosed FEATURE tag that has a non-numeric total,
            // so the analysis reports a parsing failure instead of partial features.
            Assert.Equal(LicenseManagerStatus.ParsingFailed, broken.Header.Status);
            Assert.Equal(OutputStateKey.OriginalApplicationParsingFailed, broken.Header.StatusDescription.Key);
        }

        [Fact]
        public void UnifiedXml_LogActionLoggedBeforeMidnightAndReadAfterItKeepsItsDay()
        {
            var plugin = Host.Create("BravaTia Generic", 0);
            // Read at 00:05 on 6 January, a log line stamped 23:58 would lie in the future on that
            // same day, so the action is dated 23:58 on 5 January.
            var action = plugin.Analyzer.ParseLogActions(new DateTime(2025, 1, 6, 0, 5, 0),
                new[] { "23:58:00 (acme) OUT: \"Solver\" joe@ws1" }, "acme", DateTime.MinValue).Single();
            Assert.Equal(new DateTime(2025, 1, 5, 23, 58, 0), action.ActionTimeUtc);
        }

        [Fact]
        public void Epdm_NoSqlServerGivesNoSessions_StatusLinesGiveSessionsPerSeatType()
        {
            var plugin = Host.Create("EPDM", 0, new Dictionary<string, string>
            { { "epdm_sqlConnectionString", $"Data Source=127.0.0.1,{Host.DeadPort()};Connect Timeout=2;User ID=pdm;Password=x" } });
            // The connection string points at a port where no SQL Server answers, and the 2 s
            // connect timeout makes the failure quick; the query still lists all four seat types,
            // each without sessions.
            var offline = Host.Query(plugin);
            Assert.Equal(new[] { "CAD Editor", "Contributor", "Viewer", "Web" }, offline.Features.Select(f => f.Name));
            Assert.All(offline.Features, f => Assert.Empty(f.ActiveLicenses));

            // Each status line holds user, vault, seat type, computer and login time, separated by
            // semicolons; a 12-hour time such as 02:15 PM is read as 14:15.
            var analysis = Host.Analyze(plugin, Host.Text("status:\n" +
                "joe;Vault;CAD Editor;PC1;2025-01-06 10:30:00 AM\n" +
                "ann;Vault;Web;PC2;2025-01-06 02:15:00 PM\n" +
                "bob;Vault;Viewer;PC3;yesterday\n"));
            Assert.Equal(LicenseManagerStatus.OK, analysis.Header.Status);
            var editor = analysis.Features.Single(f => f.Name == "CAD Editor").ActiveLicenses.Single();
            Assert.Equal(("joe", "PC1", new DateTime(2025, 1, 6, 10, 30, 0)), (editor.LicenseUser.UserName, editor.WorkstationName, editor.LmStartTime));
            Assert.Equal(new DateTime(2025, 1, 6, 14, 15, 0), analysis.Features.Single(f => f.Name == "Web").ActiveLicenses.Single().LmStartTime);
            // A login time that can't be read drops the session.
            Assert.Empty(analysis.Features.Single(f => f.Name == "Viewer").ActiveLicenses);
            // The status lines carry no seat totals, and the first feature's quantity comes out as
            // -99, the value the HASP test reads as unlimited.
            Assert.Equal(-99, analysis.Features[0].Quantity);
        }
    }
}
