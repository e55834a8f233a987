/*
 * Drives the "FLEXlm" plugin end to end through Host. Servers describes three ports, Host.State
 * writes that text for the tools in Host.Tools, and each test builds a plugin for one or more
 * host/port pairs and runs Host.Query to get an analysis. The tests cover up, empty and
 * unreachable ports, probing of triad hosts, removal of a checkout followed by a fresh query,
 * parsing of licence file text into pools, debug log actions with false denials, and sub-features
 * carried in a checkout's display field. Host.State rewrites one shared file, so each querying
 * test sets it again before querying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using Xunit;

namespace PluginsTools.Tests
{
    public class FlexlmTests
    {
        /// <summary>
        /// Port 27000 serves F1 with two checkouts, the second counting 2, and a permanent F2 with
        /// none. Port 27001 lists three hosts for the triad test, and port 27002 serves a vendor
        /// with no features. Ago runs when this static field is initialised, so start times are
        /// relative to class load.
        /// </summary>
        static readonly string Servers = "{'servers': [" +
            "{'port': 27000, 'hosts': ['127.0.0.1'], 'version': '11.16.2', 'vendors': [{'name': 'adskflex', 'features': [" +
            "{'name': 'F1', 'version': '1.000', 'total': 10, 'expiry': '1-jan-2030', 'checkouts': [" +
            "{'user': 'alice', 'host': 'ws1', 'display': 'ws1', 'version': '1.000', 'handle': 101, 'start': '" + Ago(30) + "'}," +
            "{'user': 'bob', 'host': 'ws2', 'display': 'ws2', 'version': '1.000', 'handle': 102, 'start': '" + Ago(10) + "', 'count': 2}]}," +
            "{'name': 'F2', 'version': '2.000', 'total': 3, 'expiry': 'permanent', 'checkouts': []}]}]}," +
            "{'port': 27001, 'hosts': ['127.0.0.1', 'localhost', 'lic3'], 'version': '11.16.2', 'vendors': [{'name': 'adskflex', 'features': [" +
            "{'name': 'T1', 'version': '1.000', 'total': 4, 'expiry': '1-jan-2030', 'checkouts': [" +
            "{'user': 'carol', 'host': 'ws3', 'display': 'ws3', 'version': '1.000', 'handle': 201, 'start': '" + Ago(5) + "'}]}]}]}," +
            "{'port': 27002, 'hosts': ['127.0.0.1'], 'version': '11.16.2', 'vendors': [{'name': 'adskflex', 'features': []}]}]}";

        // lmutil's checkout start: local time, minutes ago
        static string Ago(int minutes) => DateTime.Now.AddMinutes(-minutes).ToString("yyyy-MM-ddTHH:mm");

        /// <summary>
        /// isTriad is a char flag, '0' or '1'. The only config item is lm_path, set to the tools
        /// folder, and the additional parameters are null so Host.Create fills in its defaults.
        /// </summary>
        static ILicenseManagerPlugin Flex(char isTriad, params (string, int)[] hosts) =>
            Host.Create("FLEXlm", new Dictionary<string, string> { { "lm_path", Host.Tools } }, isTriad, null, hosts);

        [Fact]
        public void Lmstat_up_empty_and_down()
        {
            Host.State(Servers);
            var up = Host.Query(Flex('0', ("127.0.0.1", 27000)));
            Assert.Equal(LicenseManagerStatus.Up, up.Header.Status);
            var f1 = up.Feature("F1");
            // Three in use, not two, because the second checkout counts 2: 1 + 2 = 3.
            Assert.Equal(("adskflex", 10, 3, "alice@ws1,bob@ws2"), (f1.Vendor, f1.Quantity, f1.NumberOfLicensesInUse, f1.Users()));
            // The count-2 checkout keeps its licence version, its handle 102, the queried server
            // and port, and NumOfLicenses 2.
            Assert.Equal(("1.000", 102, "127.0.0.1", 27000, 2), f1.ActiveLicenses.Where(l => l.LicenseUser.UserName == "bob")
                .Select(l => (l.LicenseVersion, l.Handle, l.ServerName, l.ServerPort.Value, l.NumOfLicenses)).Single());
            // Only the date part is compared; the expiry string carries no time of day.
            Assert.Equal(new DateTime(2030, 1, 1), f1.ExpirationDates.Single().ExpirationDate.Value.Date);
            var f2 = up.Feature("F2");
            Assert.Equal((3, 0), (f2.Quantity, f2.NumberOfLicensesInUse));
            // The word permanent maps to Tools.PERMANENT_LICENSE_EXPIRATION_DATE, compared
            // including its time.
            Assert.Equal(Tools.PERMANENT_LICENSE_EXPIRATION_DATE, f2.ExpirationDates.Single().ExpirationDate);

            // A reachable port whose vendor has no features yields an empty feature list rather
            // than an error.
            Assert.Empty(Host.Query(Flex('0', ("127.0.0.1", 27002))).Features);

            // Port 27099 is absent from the state, so the status is Down with a cannot-connect
            // description.
            var down = Host.Query(Flex('0', ("127.0.0.1", 27099)));
            Assert.Equal(LicenseManagerStatus.Down, down.Header.Status);
            Assert.Contains("Cannot connect to license server", down.Header.StatusDescription.Message);
        }

        [Fact]
        public void Triad_probes_hosts_and_queries_the_first_up()
        {
            Host.State(Servers);
            // deadhost is not among port 27001's hosts, so it cannot answer. With triad on, the
            // analysis must still come Up from one of the later hosts.
            var analysis = Host.Query(Flex('1', ("deadhost", 27001), ("127.0.0.1", 27001), ("localhost", 27001)));
            Assert.Equal(LicenseManagerStatus.Up, analysis.Header.Status);
            Assert.True(analysis.Header.IsFromMaster);
            // All three configured hosts appear as nodes, including the one that did not answer.
            Assert.Equal(3, analysis.LicenseServerNodes.Count);
            Assert.Equal("carol@ws3", analysis.Feature("T1").Users());
        }

        [Fact]
        public void Lmremove_of_one_checkout_is_gone_in_the_next_query()
        {
            Host.State(Servers);
            var plugin = Flex('0', ("127.0.0.1", 27000));
            var alice = Host.Query(plugin).Feature("F1").ActiveLicenses.Single(l => l.LicenseUser.UserName == "alice");
            // Removes the first user's checkout through the executer with the REGULAR policy. The
            // response message is the assertion text, so a failure shows the reply.
            var response = plugin.Executer.ExecuteRemoveLicense(alice, "F1", CheckoutPolicy.REGULAR, null);
            Assert.True(response.Succeded, response.Message);
            // A fresh query on the same plugin no longer lists the removed checkout.
            Assert.Equal("bob@ws2", Host.Query(plugin).Feature("F1").Users());
            // The built command targets port@host with -c, names the feature after -h, then gives
            // host, port and the removed checkout's handle 101.
            Assert.Equal(" lmremove -c 27000@127.0.0.1 -h F1 127.0.0.1 27000 101", ((LicenseManagerConfig)plugin.Config).GetRemoveLicenseCommandData(alice, "F1"));
        }

        [Fact]
        public void Licence_files_to_pools()
        {
            var file = string.Join("\n", "SERVER lichost 0050569a1b2c 27000", "VENDOR adskflex", "USE_SERVER",
                "FEATURE F1 adskflex 1.000 1-jan-2030 10 SIGN=\"0001 0002\"",
                "INCREMENT F1 adskflex 1.000 permanent 5 ISSUED=1-jan-2024 SIGN=\"0003 0004\"",
                "PACKAGE SUITE adskflex 1.000 COMPONENTS=\"C1 C2:2.0:2\" SIGN=\"0005\"",
                "FEATURE SUITE adskflex 1.000 31-dec-2030 3 SIGN=\"0006\"",
                "FEATURE OLD adskflex 1.000 1-jan-2031 2 SIGN=\"0007\"",
                "UPGRADE OLD adskflex 1.000 2.000 1-jan-2031 2 SIGN=\"0008\"",
                "FEATURE GONE adskflex 1.000 1-jan-2020 1 SIGN=\"0009\"");
            // The current UTC time is the reference for expiry, so GONE, which expires long before
            // now, is marked Expired below. Pools are keyed by feature name, which assumes one
            // pool per name.
            var pools = Flex('0', ("127.0.0.1", 27000)).Analyzer.ParseLicenseFiles2Pools(new List<string> { file }, false, DateTime.UtcNow)
                .ToDictionary(p => p.FeatureName);
            // FEATURE and INCREMENT of F1 make one pool with two procurements, one of them permanent
            Assert.Equal(15, pools["F1"].Quantity);
            // Procurements are sorted by quantity and reversed, so the FEATURE line (10) comes
            // before the INCREMENT (5). Together they give the pool's 10 + 5 = 15.
            Assert.Equal(new[] { (FLEXlmLicensePolicy.FEATURE, 10, new DateTime(2030, 1, 1)), (FLEXlmLicensePolicy.INCREMENT, 5, Tools.PERMANENT_LICENSE_EXPIRATION_DATE.Date) },
                pools["F1"].Procurements.Select(p => (p.Policy, p.Quantity, p.ExpirationDate.Value.Date)).OrderBy(p => p.Quantity).Reverse());
            // the package's components get its expiry and quantity (times their count)
            Assert.Equal(("1.000", 3, "2.0", 6), (pools["C1"].Version, pools["C1"].Quantity, pools["C2"].Version, pools["C2"].Quantity));
            // C1 has no version in COMPONENTS, so it takes the package's 1.000 and quantity 3.
            // C2:2.0:2 gives version 2.0 and 2 × 3 = 6. Both take the SUITE feature's expiry.
            Assert.Equal(new DateTime(2030, 12, 31), pools["C2"].Procurements.Single().ExpirationDate.Value.Date);
            // UPGRADE moves OLD to version 2.000
            Assert.Equal(("2.000", 2), (pools["OLD"].Version, pools["OLD"].Quantity));
            // GONE's only procurement has an expiry before the reference time passed above.
            Assert.Equal(ProcurementStatus.Expired, pools["GONE"].Procurements.Single().Status);
        }

        [Fact]
        public void Debug_log_actions_and_denials()
        {
            // MainTokenFeatureName names MSCONE as the token feature, so a bracketed
            // MSCONE:NASTRAN line also yields a NASTRAN action.
            var plugin = Host.Create("FLEXlm", new Dictionary<string, string> { { "lm_path", Host.Tools } }, '0',
                new AdditionalParams { MainTokenFeatureName = "MSCONE", FeatureVendorMapping = new Dictionary<string, string>() }, ("127.0.0.1", 27000));
            // The lines are read against a reading date, with vendor adskflex and
            // DateTime.MinValue as the last argument.
            var actions = plugin.Analyzer.ParseLogActions(new DateTime(2024, 5, 14), new[] {
                "10:15:32 (adskflex) OUT: \"F1\" alice@ws1",
                "10:16:00 (adskflex) DENIED: \"F1\" bob@ws2  (Licensed number of users already reached. (-4,342))",
                "10:16:00 (adskflex) OUT: \"F1\" bob@ws2  (2 licenses)",
                "10:20:00 (adskflex) IN: \"F1\" alice@ws1",
                "10:21:00 (adskflex) DENIED: \"F2\" carol@ws3  (User/host on EXCLUDE list for feature. (-38,349))",
                "10:30:00 (MSC) OUT: \"MSCONE\" dave@ws4 [MSCONE:NASTRAN] (2 licenses)",
                "10:31:00 (adskflex) UNSUPPORTED: \"F9\" eve@ws5" }, "adskflex", DateTime.MinValue);
            // Each action is rendered as type, feature, user@workstation and count. A "(2
            // licenses)" suffix sets the count to 2, the token line adds a second OUT for the
            // sub-feature, and the UNSUPPORTED line produces no action.
            Assert.Equal(new[] { "OUT F1 alice@ws1 1", "DENIED F1 bob@ws2 1", "OUT F1 bob@ws2 2", "IN F1 alice@ws1 1", "DENIED F2 carol@ws3 1",
                "OUT MSCONE dave@ws4 2", "OUT NASTRAN dave@ws4 2" },
                actions.Select(a => $"{a.ActionType} {a.FeatureName} {a.UserName}@{a.WorkstationName} {a.NumOfLicenses}"));
            // read at midnight of 14 May: an action logged at 10:15:32 is from the day before
            Assert.Equal(new DateTime(2024, 5, 13, 10, 15, 32), actions[0].ActionTimeUtc);
            // bob's denial is followed by his checkout in the same second: a false denial; carol's is real
            Assert.Equal(('1', '1', '0'), (actions[1].IsFalseDenial, actions[2].IsFalseDenial, actions[4].IsFalseDenial));
            // The error codes come from the parenthesised pair ending a denial line: (-4,342)
            // gives major -4 and minor 342, and (-38,349) gives major -38.
            Assert.Equal((-4, 342, -38), (actions[1].DenialMajorErr, actions[1].DenialMinorErr, actions[4].DenialMajorErr));
        }

        [Fact]
        public void Msc_and_rational_sub_features_from_lmstat()
        {
            // Port 27003 serves the MSC token feature with one 20-count checkout whose display
            // names a sub-feature. Port 27004 serves a Rational token feature with two checkouts
            // whose displays carry product markers.
            Host.State("{'servers': [{'port': 27003, 'hosts': ['127.0.0.1'], 'version': '11.16.2', 'vendors': [" +
                "{'name': 'MSC', 'features': [{'name': 'MSCONE', 'version': '1.000', 'total': 100, 'expiry': '1-jan-2030', 'checkouts': [" +
                "{'user': 'dave', 'host': 'ws4', 'display': 'ws4 MSCONE:NASTRAN', 'version': '1.000', 'handle': 301, 'start': '" + Ago(5) + "', 'count': 20}]}]}]}," +
                "{'port': 27004, 'hosts': ['127.0.0.1'], 'version': '11.16.2', 'vendors': [{'name': 'ibmratl', 'features': [{'name': 'TLSTOK', 'version': '8.000', 'total': 50, 'expiry': '1-jan-2030', 'checkouts': [" +
                "{'user': 'erin', 'host': 'ws5', 'display': 'ws5 DOORS#erin', 'version': '8.000', 'handle': 302, 'start': '" + Ago(5) + "', 'count': 4}," +
                "{'user': 'finn', 'host': 'ws6', 'display': 'ws6 #u#finn#u##s#JAZZSRV#s##p#rtc#p#', 'version': '8.000', 'handle': 303, 'start': '" + Ago(5) + "'}]}]}]}]}");
            // The same token setting as the log test, queried against port 27003.
            var analysis = Host.Query(Host.Create("FLEXlm", new Dictionary<string, string> { { "lm_path", Host.Tools } }, '0',
                new AdditionalParams { MainTokenFeatureName = "MSCONE", FeatureVendorMapping = new Dictionary<string, string>() }, ("127.0.0.1", 27003)));
            var nastran = analysis.Feature("NASTRAN");
            // NASTRAN names MSCONE as its parent package and takes the checkout's 20. Its Password
            // holds ws4, the first word of the display.
            Assert.Equal(("MSCONE", 20, "dave@ws4", "ws4"), (nastran.ParentPackage.Name, nastran.NumberOfLicensesInUse, nastran.Users(), nastran.ActiveLicenses[0].Password));
            // The token feature itself still reports the full 20 in use.
            Assert.Equal(20, analysis.Feature("MSCONE").NumberOfLicensesInUse);

            // Rational's token feature (TLSTOK unless the server names another) splits by the product in the display
            var rational = Host.Query(Host.Create("FLEXlm", new Dictionary<string, string> { { "lm_path", Host.Tools } }, '0', null, ("127.0.0.1", 27004)));
            // The display "ws5 DOORS#erin" puts that checkout's 4 tokens under a DOORS feature.
            Assert.Equal((4, "erin@ws5"), (rational.Feature("DOORS").NumberOfLicensesInUse, rational.Feature("DOORS").Users()));
            // The display with #u#, #s# and #p# markers lands under a JazzToken feature.
            Assert.Equal("finn@ws6", rational.Feature("JazzToken").Users());
        }
    }
}
