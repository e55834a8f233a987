/*
 * Runs the "Altium" plug-in against the local HTTP server that LmHttp starts with a fixed state:
 * one licence with two leases, and one rejected entry in the log. The first test logs in and
 * checks the feature, its leases and the denial taken from the log data, then shows that a wrong
 * password fails to execute. The second test releases one lease and checks that the next query no
 * longer lists it. Each test starts its own server and disposes of it at the end.
 */
using System;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using Xunit;

namespace PluginsWeb.Tests
{
    // Altium (035): cookie login to the licence service stand-in, licences and their leases, lease release.
    public class AltiumTests
    {
        /// <summary>
        /// Single quotes become double quotes in LmHttp.SetState, so this text is JSON once it is
        /// written out.
        /// </summary>
        const string State = @"{'altium': {'user': 'admin', 'password': 'p@ss',
            'licenses': [{'id': 'L1', 'product': 'Altium Designer', 'total': 5, 'start': '2024-01-01T00:00:00', 'expires': 'Never'}],
            'leases': [{'id': 'E1', 'license': 'L1', 'contact': 'ws1:joe', 'start': '2025-01-06T10:30:00'},
                       {'id': 'E2', 'license': 'L1', 'contact': 'ws2:ann', 'start': '2025-01-06T11:00:00'}],
            'log': [{'product': 'Altium Designer', 'license': 'L1', 'user': 'bob ws3', 'action': 'Rejected', 'time': '2025-01-06T09:00:00'}]}}";

        /// <summary>
        /// Builds the encrypted login for user admin, in the form LoginPassword carries into the LM
        /// host.
        /// </summary>
        static string Login(string password) => UserPassword.Encrypt("admin", password, false);

        [Fact]
        public void LogsInAndReadsLicencesLeasesAndDenials_WrongPasswordFails()
        {
            using (var server = new LmHttp(State))
            {
                var plugin = Host.Create("Altium", server.Port, loginPassword: Login("p@ss"));
                var analysis = Host.Query(plugin, out var output);
                Assert.Equal(LicenseManagerStatus.HEALTHY, analysis.Header.Status);
                var designer = analysis.Features.Single();
                Assert.Equal(("Altium Designer", 5, 2), (designer.Name, designer.Quantity, designer.NumberOfLicensesInUse));
                // Each lease id is read back through Password, which is also how the release test
                // finds lease E1.
                Assert.Equal(new[] { "joe@ws1#E1", "ann@ws2#E2" },
                    designer.ActiveLicenses.Select(l => $"{l.LicenseUser.UserName}@{l.WorkstationName}#{l.Password}"));
                Assert.Equal(new DateTime(2025, 1, 6, 10, 30, 0), designer.ActiveLicenses[0].LmStartTime);

                // The output of this type is a CompositeLicenseOutput; the data lines of its first
                // log are parsed as log actions.
                var denial = plugin.Analyzer.ParseLogActions(DateTime.UtcNow, ((CompositeLicenseOutput)output).LogsData[0].Data.ToArray(), "Altium", DateTime.MinValue).Single();
                Assert.Equal((LogAction.DENIED, "bob", "ws3"), (denial.ActionType, denial.UserName, denial.WorkstationName));

                // A new plug-in with the wrong password fails already at execution, before any
                // analysis.
                var refused = Host.Create("Altium", server.Port, loginPassword: Login("wrong")).Executer.ExecuteLicenseOutput();
                Assert.Equal(OutputStateKey.FAILED_EXECUTE, refused.Result.Key);
            }
        }

        [Fact]
        public void ReleasedLeaseIsGoneInTheNextQuery()
        {
            using (var server = new LmHttp(State))
            {
                var plugin = Host.Create("Altium", server.Port, loginPassword: Login("p@ss"));
                var lease = Host.Query(plugin).Features[0].ActiveLicenses.First(l => l.Password == "E1");

                var response = plugin.Executer.ExecuteRemoveLicense(lease, "Altium Designer", CheckoutPolicy.SiteStacking, null);
                Assert.True(response.Succeded, response.Message);
                var left = Host.Query(plugin).Features[0];
                Assert.Equal(new[] { "E2" }, left.ActiveLicenses.Select(l => l.Password));
                // The count in use drops from 2 to 1 once the lease is released.
                Assert.Equal(1, left.NumberOfLicensesInUse);
            }
        }
    }
}
