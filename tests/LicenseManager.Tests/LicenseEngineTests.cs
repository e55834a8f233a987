/*
 * Drives the licence engine on real folders and on in-memory licence text, where no key is valid.
 * Each engine test loads the shared "none" instance from a new temp folder, sends XML requests to
 * it, and stops and removes it again in a finally block, so the next test can create it afresh.
 * One test covers an empty folder. Another covers a tampered file bound to this host, whose
 * queries must return nothing licensed. A third calls the parser directly to check how feature
 * lines are summed per name without any key check.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using BravaTia.LicenseManager;
using BravaTia.LicenseManager.Enums;
using BravaTia.LicenseManager.Shared.Enums;
using Xunit;

// LicenseFilesManager keeps one static "none" instance per process: run the classes one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenseManager.Tests
{
    // 046 behind its key check: no key here is valid, so nothing may come out licensed.
    public class LicenseEngineTests
    {
        /// <summary>
        /// Builds one FEATURE line with a fixed version=99 and vendor=BravaTia. Only the parts the
        /// tests vary are parameters.
        /// </summary>
        static string Feature(string name, int qty, string exp, string policy, string issued, string key) =>
            $"FEATURE name={name} version=99 vendor=BravaTia quantity={qty} exp={exp} policy={policy} date_issued={issued} key=\"{key}\"";

        // The server's requests (037 BravaTiaLicensingManager) and the reply type as it reads it back.
        const string Vendor = "<MESSAGE type=\"VENDOR\" /><NAME>LICENSE_TYPE</NAME><VENDOR>BravaTia</VENDOR>";
        /// <summary>
        /// Asks for the availability of the USER feature.
        /// </summary>
        const string Licensing = "<MESSAGE type=\"LICENSING\" /><NAME>USER</NAME><VENDOR>BravaTia</VENDOR>";
        /// <summary>
        /// Asks for the licence service details, which include the LM_DETAILS element with the
        /// host's MAC.
        /// </summary>
        const string Details = "<MESSAGE type=\"GET_LICENSE_SERVICES_DETAILS\" />";

        /// <summary>
        /// Wraps the request in a &lt;ULM&gt; root, parses the reply, and maps its MESSAGE type
        /// attribute to MessageTypes. The parse ignores case, so a type spelled "VENDOR" maps to
        /// MessageTypes.Vendor.
        /// </summary>
        static MessageTypes Ask(LicenseFilesManager lm, string request, out XElement reply)
        {
            reply = XElement.Parse(lm.ProcessRequest("<ULM>" + request + "</ULM>"));
            return (MessageTypes)Enum.Parse(typeof(MessageTypes), reply.Element("MESSAGE").Attribute("type").Value, true);
        }

        /// <summary>
        /// Create registers the instance under the shared "none" id and GetLMInstance fetches it
        /// back. A second Create without a Remove in between would meet the instance that is still
        /// registered.
        /// </summary>
        static LicenseFilesManager Load(string folder)
        {
            LicenseFilesManager.Create(folder, LicenseFilesManager.NoneCustomerId);
            return LicenseFilesManager.GetLMInstance(LicenseFilesManager.NoneCustomerId);
        }

        /// <summary>
        /// Stops the instance before removing it from the registry, which frees the "none" id for
        /// the next test.
        /// </summary>
        static void Unload(LicenseFilesManager lm)
        {
            lm.Stop();
            LicenseFilesManager.Remove(LicenseFilesManager.NoneCustomerId);
        }

        /// <summary>
        /// A new GUID-named folder per call, so the tests never share licence files.
        /// </summary>
        static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lm-" + Guid.NewGuid())).FullName;

        [Fact]
        public void EmptyFolder_IsUnlicensed_AndEveryQueryAnswersError()
        {
            // Nothing is in the folder, so the engine has no licence to read.
            var lm = Load(NewFolder());
            try
            {
                var info = lm.GetLicenseInfo();
                Assert.Null(info.Type);
                // With no file at all, the status expected is LicenseVersionNotSupported, not
                // Unlicensed.
                Assert.Equal(LicenseStatus.LicenseVersionNotSupported, info.Status);
                foreach (var request in new[] { Vendor, Licensing, Details })
                {
                    // Each of the three request kinds must be answered with an Error message. None
                    // of them is answered with an empty reply.
                    Assert.Equal(MessageTypes.Error, Ask(lm, request, out var reply));
                    Assert.Contains("not properly initialized", reply.Value);
                }
            }
            finally { Unload(lm); }
        }

        [Fact]
        public void TamperedLicence_IsInvalid_AndQueriesAnswerWhatTheFileHolds()
        {
            // Takes the first physical address of an interface that is neither tunnel nor
            // loopback. It is null when no interface has a non-empty address.
            string mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Tunnel && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString()).FirstOrDefault(m => m != "");
            string folder = NewFolder();
            // Bound to this host, but every key is wrong; the LICENSE_SERVER feature must not be read as a server line.
            File.WriteAllLines(Path.Combine(folder, "tampered.lic"), new[] {
                $"SERVER {Environment.MachineName} {mac ?? "000000000000"}",
                "VENDOR_DEFINED name=LICENSE_TYPE version=99 vendor=BravaTia masterid=1 exp=permanent date_issued=2020-01-01 value=Trial key=\"AAAAAAAAAAA=\"",
                Feature("DB_MySQL", 5, "permanent", "increment", "2020-01-01", "AAAAAAAAAAB="),
                Feature("LICENSE_SERVER", 1, "permanent", "increment", "2020-01-01", "AAAAAAAAAAC=") });
            // The SERVER line matches this machine's name and MAC, so only the keys separate the
            // file from a valid one.
            var lm = Load(folder);
            try
            {
                var info = lm.GetLicenseInfo();
                Assert.Null(info.Type);
                // Without a MAC the SERVER line falls back to zeros and the test expects
                // LicenseVersionNotSupported. With a MAC it expects LicenseFileIsInvalid.
                Assert.Equal(mac == null ? LicenseStatus.LicenseVersionNotSupported : LicenseStatus.LicenseFileIsInvalid, info.Status);

                // Even with an invalid file, the queries are answered with their normal reply
                // types and not with Error. Those replies just list nothing.
                Assert.Equal(MessageTypes.Vendor, Ask(lm, Vendor, out var reply));
                Assert.Empty(reply.Elements("VENDOR_DEFINED"));
                Assert.Equal(MessageTypes.Availability, Ask(lm, Licensing, out reply));
                Assert.Empty(reply.Elements("FEATURE"));
                Assert.Equal(MessageTypes.Availability, Ask(lm, Details, out reply));
                // The details reply reports the MAC that the engine found, which must be the same
                // one this test read.
                if (mac != null)
                    Assert.Equal(mac, (string)reply.Element("LM_DETAILS").Attribute("mac"));
            }
            finally { Unload(lm); }
        }

        [Fact]
        public void GetLicenseFileList_AggregatesWithoutKeyCheck()
        {
            // Five years ahead, so the k4 line is issued in the future whenever the test runs.
            string future = DateTime.UtcNow.AddYears(5).ToString("yyyy-MM-dd");
            string text = string.Join(Environment.NewLine,
                Feature("USER", 5, "permanent", "increment", "2020-01-01", "k1"),
                Feature("USER", 3, "2999-01-01", "increment", "2021-01-01", "k2"),
                Feature("USER", 100, "2001-01-01", "increment", "2000-01-01", "k3"),      // expired
                Feature("USER", 1000, "permanent", "increment", future, "k4"),           // issued in the future
                Feature("PORT", 2, "permanent", "overwrite", "2022-01-01", "k5"),
                Feature("PORT", 50, "permanent", "increment", "2019-01-01", "k6"),        // older than the overwrite
                Feature("ALERT", 0, "2001-01-01", "overwrite", "2022-01-01", "k7"),      // disables the group
                Feature("ALERT", 9, "permanent", "increment", "2019-01-01", "k8"),
                Feature("LICENSE_SERVER", -1, "permanent", "increment", "2020-01-01", "k9"),
                "VENDOR_DEFINED name=LICENSE_TYPE version=99 vendor=BravaTia masterid=1 exp=permanent date_issued=2020-01-01 value=Term key=\"k10\"");

            // The parser gets the raw text, with no key check. One text in gives one result.
            var result = new LicenseParserHandler("none").GetLicenseFileList(new[] { text }.ToList()).Single();

            var features = result.FeaturesList.ToDictionary(f => f.FeatureName, f => f.Quantity);
            // USER sums only the lines in force: 5 (k1) + 3 (k2) = 8. The expired k3 (100) and the
            // future-issued k4 (1000) add nothing.
            Assert.Equal(8, features["USER"]);
            // The newer overwrite line (2022, quantity 2) replaces the increment line issued
            // earlier (2019, 50), so PORT is 2 and not 52.
            Assert.Equal(2, features["PORT"]);
            // The newest ALERT line is an overwrite with quantity 0, and it removes the whole
            // ALERT group from the result.
            Assert.False(features.ContainsKey("ALERT"));
            // -1 is kept as it is, not added up or dropped.
            Assert.Equal(-1, features["LICENSE_SERVER"]);
            // The USER group still lists the expired k3 line but not the future k4 line, in order
            // of issue date from newest to oldest: k2 (2021), k1 (2020), k3 (2000).
            Assert.Equal(new[] { "k2", "k1", "k3" }, result.FeaturesList.Single(f => f.FeatureName == "USER").Features.Select(f => f.EncryptionKey));
            Assert.Equal("Term", result.vendorList.Single().Value);
        }
    }
}
