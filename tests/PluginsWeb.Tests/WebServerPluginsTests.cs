/*
 * Runs the HASP, NVIDIA and FlexNet Embedded plug-ins against LmHttp, a local HTTP server that
 * serves a license state given as a JSON string. SetState swaps that state while the server runs.
 * Each test creates a plug-in by type name and port with Host.Create, queries it, and checks the
 * header status, the features, their totals and their sessions. The NVIDIA test also points
 * IPInfo.ArpTablePath at a temporary file so that clients' MAC addresses resolve to IP addresses.
 * The last test uses a port with no server and checks the failure each plug-in reports.
 */
using System;
using System.IO;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using Xunit;

namespace PluginsWeb.Tests
{
    // HASP (021), NVIDIA (022) and FlexNet Embedded (023): the plug-in reads the server's web pages from the stand-in.
    public class WebServerPluginsTests
    {
        /// <summary>
        /// One key with one product. CAD is counted per station and has 2 licences detached, and
        /// the product allows 14 detach days. View has a total of -1 and is counted per login. Each
        /// session names its feature by fid.
        /// </summary>
        const string Hasp = @"{'hasp': {'haspid': '987654', 'vendor': '37515',
          'products': [{'ndx': '1', 'prid': '10', 'name': 'Suite', 'max_detach_days': 14}],
          'features': [{'fid': '1', 'ndx': '1', 'prid': '10', 'name': 'CAD', 'total': 10, 'count': 'station', 'expires': '2030-01-05 14:30', 'detached': 2},
                       {'fid': '2', 'ndx': '1', 'prid': '10', 'name': 'View', 'total': -1, 'count': 'login', 'expires': 'permanent'}],
          'sessions': [{'sid': '1a', 'fid': '1', 'prid': '10', 'user': 'joe', 'machine': 'ws1', 'pid': '7', 'start': '2025-01-06T10:00:00'},
                       {'sid': '1b', 'fid': '2', 'prid': '10', 'user': 'ann', 'machine': 'ws2', 'pid': '8', 'start': '2025-01-06T11:00:00'}]}}";

        [Fact]
        public void Hasp_QueryGivesFeaturesSessionsAndDetachedLicences()
        {
            using (var server = new LmHttp(Hasp))
            {
                var analysis = Host.Query(Host.Create("HASP", server.Port));
                Assert.Equal(LicenseManagerStatus.Up, analysis.Header.Status);

                // Features are named feature-product, so CAD under product Suite becomes
                // CAD-Suite.
                var cad = analysis.Features.Single(f => f.Name == "CAD-Suite");
                Assert.Equal(10, cad.Quantity);
                Assert.Equal(3, cad.NumberOfLicensesInUse); // 1 station + 2 detached
                Assert.Equal(new DateTime(2030, 1, 5, 14, 30, 0), cad.ExpirationDates[0].ExpirationDate);
                var joe = cad.ActiveLicenses.Single(l => l.LicenseUser.UserName == "joe");
                Assert.Equal("ws1", joe.WorkstationName);
                Assert.Equal(new DateTime(2025, 1, 6, 10, 0, 0), joe.LmStartTime);
                // The 2 detached licences appear as one extra session flagged as borrowed, holding
                // both licences.
                var detached = cad.ActiveLicenses.Single(l => l.Borrowed == 1);
                Assert.Equal(2, detached.NumOfLicenses);
                // The detached session's linger time is the product's max_detach_days in seconds:
                // 14 × 86400 = 1,209,600.
                Assert.Equal(14 * 86400, detached.LingerTime);

                var view = analysis.Features.Single(f => f.Name == "View-Suite");
                Assert.Equal(-99, view.Quantity); // unlimited
                Assert.Equal("ann", view.ActiveLicenses.Single().LicenseUser.UserName);

                // A key served for another host name is not this server's.
                server.SetState(Hasp.Replace("'haspid'", "'hostname': 'otherhost', 'haspid'"));
                // A new plug-in is created on the same port so that the changed state is read
                // afresh.
                analysis = Host.Query(Host.Create("HASP", server.Port));
                Assert.Equal(LicenseManagerStatus.Error, analysis.Header.Status);
                // The mismatched host name turns the whole query into an error with no features,
                // rather than just dropping the key.
                Assert.Empty(analysis.Features);
            }
        }

        [Fact]
        public void Hasp_FeatureCountedOtherwiseKeepsItsSessions()
        {
            // View's count mode changes from login to none, and its session must still be attached
            // to the feature.
            using (var server = new LmHttp(Hasp.Replace("'count': 'login'", "'count': 'none'")))
            {
                var view = Host.Query(Host.Create("HASP", server.Port)).Features.Single(f => f.Name == "View-Suite");
                Assert.Equal("ann", view.ActiveLicenses.Single().LicenseUser.UserName);
            }
        }

        [Fact]
        public void Nvidia_WalksEveryPageAndFindsClientsAddresses()
        {
            // This machine's ARP table stand-in: the first client's MAC is at 127.0.0.1.
            IPInfo.ArpTablePath = Path.GetTempFileName();
            // The file has the header and column layout of the Linux ARP table. The MAC is written
            // lower-case with colons, while the device reports it upper-case with dashes, and the
            // two still match.
            File.WriteAllText(IPInfo.ArpTablePath, "IP address       HW type     Flags       HW address            Mask     Device\n" +
                                                   "127.0.0.1        0x1         0x2         00:1a:2b:3c:4d:5e     *        lo\n");
            // A page_size of 2 puts the three devices on two pages, so vm3 is found only if the
            // second page is fetched.
            using (var server = new LmHttp(@"{'nvidia': {'page_size': 2,
                'features': [{'name': 'GRID-Virtual-WS', 'version': '2.0', 'total': 10, 'expires': '2030-12-31'},
                             {'name': 'GRID-Virtual-PC', 'version': '2.0', 'total': 5, 'expires': 'permanent'},
                             {'name': 'Quadro-Virtual-DWS', 'version': '5.0', 'total': 3, 'expires': '2030-1-5'}],
                'devices': [{'mac': '00-1A-2B-3C-4D-5E', 'id': 'vm1', 'usage': [{'feature': 'GRID-Virtual-WS', 'version': '2.0', 'count': 1, 'type': 'CONCURRENT'}]},
                            {'mac': '00-1A-2B-3C-4D-5F', 'id': 'vm2', 'usage': []},
                            {'mac': '00-1A-2B-3C-4D-60', 'id': 'vm3', 'usage': [{'feature': 'Quadro-Virtual-DWS', 'version': '5.0', 'count': 2, 'type': 'CONCURRENT'}]}]}}"))
            {
                // "Nvidia" is the configuration tool's name for the type the plug-in registers as "NvidiaLM".
                var analysis = Host.Query(Host.Create("Nvidia", server.Port));
                Assert.Equal(LicenseManagerStatus.Up, analysis.Header.Status);
                Assert.Equal(new[] { "GRID-Virtual-WS", "GRID-Virtual-PC", "Quadro-Virtual-DWS" }, analysis.Features.Select(f => f.Name));
                Assert.Equal(new[] { 10, 5, 3 }, analysis.Features.Select(f => f.Quantity));
                // In-use counts come from the devices' usage entries. vm1 takes 1 GRID-Virtual-WS,
                // vm2 has none, and vm3 takes 2 Quadro-Virtual-DWS, so GRID-Virtual-PC stays at 0.
                Assert.Equal(new[] { 1, 0, 2 }, analysis.Features.Select(f => f.NumberOfLicensesInUse));

                var vm1 = analysis.Features[0].ActiveLicenses.Single();
                // Sessions are named by the device's MAC as reported, and the IP comes from the
                // ARP file row with the same address.
                Assert.Equal("00-1A-2B-3C-4D-5E", vm1.LicenseUser.UserName);
                Assert.Equal("127.0.0.1", vm1.IP);
                var vm3 = analysis.Features[2].ActiveLicenses.Single(); // page 2 of the devices, not in the ARP table
                Assert.Equal(2, vm3.NumOfLicenses);
                Assert.Equal("vm3", vm3.WorkstationName);
                Assert.Null(vm3.IP);
            }
            File.Delete(IPInfo.ArpTablePath);
        }

        [Fact]
        public void FlexNetEmbedded_QueryGivesServedSessionsAndUnusedReservations()
        {
            // One solver feature of 5. Device ws1 is served 2 and holds a reservation of 3, of
            // which 1 is used.
            const string fne = @"{'fne': {'version': '2023.2.0', 'status': 'OK',
                'features': [{'name': 'solver', 'version': '1.0', 'count': 5, 'expiry': 'permanent', 'starts': '2024-01-01 00:00:00', 'vendor_string': 'vs', 'id': 'F1'}],
                'devices': [{'name': 'ws1', 'hostid': 'AABBCC', 'served': [{'name': 'solver', 'version': '1.0', 'count': 2}],
                             'reserved': [{'name': 'solver', 'version': '1.0', 'count': 3, 'used': 1}]}]}}";
            using (var server = new LmHttp(fne))
            {
                // "FlexNet Embedded" is the configuration tool's name for the type the plug-in registers as "FNE".
                var analysis = Host.Query(Host.Create("FlexNet Embedded", server.Port));
                Assert.Equal(LicenseManagerStatus.Up, analysis.Header.Status);
                // The server's version string 2023.2.0 becomes the header's Version.
                Assert.Equal(new Version(2023, 2, 0), analysis.Header.Version);
                var solver = analysis.Features.Single();
                Assert.Equal(5, solver.Quantity);
                // An expiry of permanent maps to the shared permanent-expiration date.
                Assert.Equal(Tools.PERMANENT_LICENSE_EXPIRATION_DATE, solver.ExpirationDates[0].ExpirationDate);

                var served = solver.ActiveLicenses[0];
                // A served session takes the device's hostid as its user name and the device's
                // name as its workstation.
                Assert.Equal(("AABBCC", "ws1", 2), (served.LicenseUser.UserName, served.WorkstationName, served.NumOfLicenses));
                var reserved = solver.ActiveLicenses[1]; // 3 reserved, 1 of them used: 2 shown as the reserving device's
                Assert.StartsWith(Tools.ReservingUserNamePrefix + "_", reserved.LicenseUser.UserName);
                Assert.Equal(2, reserved.NumOfLicenses);

                server.SetState(fne.Replace("'status': 'OK'", "'status': 'License server is not operational'"));
                // Any status text other than OK makes the header NotConnected. Here the plug-in is
                // created by its registered name, FNE.
                Assert.Equal(LicenseManagerStatus.NotConnected, Host.Query(Host.Create("FNE", server.Port)).Header.Status);
            }
        }

        [Fact]
        public void UnreachableServer_NoUsageIsReported()
        {
            // The same port with no server is used for all three plug-ins.
            var port = Host.DeadPort();
            var hasp = Host.Create("HASP", port).Executer.ExecuteLicenseOutput();
            // The commanders name the failure differently: HASP reports FAILED_EXECUTE and FNE
            // reports HttpRequestFailed. Neither returns an output stream.
            Assert.Equal(OutputStateKey.FAILED_EXECUTE, hasp.Result.Key);
            Assert.Null(hasp.OutputStream);

            var fne = Host.Create("FNE", port).Executer.ExecuteLicenseOutput();
            Assert.Equal(OutputStateKey.HttpRequestFailed, fne.Result.Key);
            Assert.Null(fne.OutputStream);

            // The NVIDIA commander keeps what it fetched before a failing page (here nothing) and reports no features.
            Assert.Empty(Host.Query(Host.Create("NvidiaLM", port)).Features);
        }
    }
}
