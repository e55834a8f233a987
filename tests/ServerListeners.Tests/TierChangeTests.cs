/*
 * Tests licence tier changes against a local licence-generator process. LicgenStandIn starts a
 * Python script, reads the URL it prints, and points LicgenEndpoints.json at that URL.
 * TierChangeTests holds one such process in a field, so every test instance gets a fresh process
 * and an empty request log, and Dispose restores the endpoints file after the test. The first test
 * drives RequestProcessor while no licence is accepted and checks that the refusal comes before
 * any request reaches the generator. The second test calls the generator client directly and
 * checks both the refusal and the uploaded file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using BravaTia.Server;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Enums;
using OnlineLicenseGeneratorConsumer;
using OnlineLicenseGeneratorConsumer.DataParameters;
using OnlineLicenseGeneratorConsumer.LicGenApi;
using OnlineLicenseGeneratorConsumer.RequestController;
using OnlineLicenseGeneratorConsumer.RequestDataContexts;
using Xunit;

namespace ServerListeners.Tests
{
    /// <summary>
    /// The licence-generator stand-in (stubs/licgen/licgen.py) on a free loopback port, named in the
    /// LicgenEndpoints.json the server's 034 client reads from the current directory; restored afterwards.
    /// </summary>
    public sealed class LicgenStandIn : IDisposable
    {
        /// <summary>
        /// Owned by this instance; Dispose kills it and releases its handle.
        /// </summary>
        private readonly Process _process;
        /// <summary>
        /// The path is fixed at construction, so Dispose restores the same file even if the current
        /// directory changes later.
        /// </summary>
        private readonly string _endpointsFile = Path.Combine(Directory.GetCurrentDirectory(), "LicgenEndpoints.json");
        /// <summary>
        /// Null when no endpoints file existed before; Dispose then deletes the file instead of
        /// writing this text back.
        /// </summary>
        private readonly string _savedEndpoints;
        /// <summary>
        /// Filled from the stderr event handler on another thread while tests read Requests, so
        /// both sides lock on it.
        /// </summary>
        private readonly System.Text.StringBuilder _log = new System.Text.StringBuilder();

        public string Url { get; }

        public LicgenStandIn()
        {
            // The argument 0 is passed to the script; the URL it actually serves is taken from its
            // output below.
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(ServerDb.Root, "stubs", "licgen", "licgen.py")}\" 0")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            // A null Data marks the end of the stream and is skipped.
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_log) _log.AppendLine(e.Data); };
            _process.BeginErrorReadLine();
            // Blocks until the first stdout line arrives and keeps its last space-separated word:
            // a line "a b c" gives "c". If the script exits without printing a line, ReadLine
            // returns null and Split throws.
            Url = _process.StandardOutput.ReadLine().Split(' ').Last();
            // Read before the overwrite so Dispose can put it back exactly.
            _savedEndpoints = File.Exists(_endpointsFile) ? File.ReadAllText(_endpointsFile) : null;
            // The new file holds only ServerUrl, whatever keys the old one had, until Dispose
            // restores it.
            File.WriteAllText(_endpointsFile, "{\"ServerUrl\":\"" + Url + "\"}");
        }

        /// <summary>The request lines the stand-in logged so far.</summary>
        public string Requests { get { lock (_log) return _log.ToString(); } }

        public void Dispose()
        {
            // Restored first, so a failure in Kill cannot leave the endpoints pointing at a dead
            // process.
            if (_savedEndpoints == null) File.Delete(_endpointsFile); else File.WriteAllText(_endpointsFile, _savedEndpoints);
            // Kill can throw if the script has already exited; that is ignored so the handle is
            // still disposed.
            try { _process.Kill(); } catch { }
            _process.Dispose();
        }
    }

    /// <summary>
    /// Licence tier change (AdminAPI UpgradeLicenseFile / DowngradeLicenseFile -> RequestProcessor.UpgradeDowngradeLicenseFile
    /// through 034 OnlineLicenseGeneratorConsumer) against the licence-generator stand-in, which refuses.
    /// </summary>
    [Collection("server")]
    public class TierChangeTests : WcfJobTest, IDisposable
    {
        /// <summary>
        /// A new process per test instance, because xUnit builds a new instance for each test.
        /// </summary>
        private readonly LicgenStandIn _licgen = new LicgenStandIn();

        /// <summary>
        /// The shared database comes from the "server" collection fixture and is handed to the base
        /// class.
        /// </summary>
        public TierChangeTests(ServerDb db) : base(db) { }

        public void Dispose() => _licgen.Dispose();

        /// <summary>
        /// Asks the licensing manager for customer "none" and falls back to the configured folder
        /// setting when it returns null.
        /// </summary>
        private static string LicenceFolder()
            => BravaTiaLicensingManager.Instance("none").GetLicenseFilesDirectory() ?? BravaTia.Server.Properties.Settings.Default.jalderen_license_files_folder;

        [Fact]
        public void UpgradeAndDowngrade_UnlicensedServer_RefusedBeforeTheGenerator_LicenceFilesKept()
        {
            // A licence file in the server's licence folder (one 046 does not accept, so the server stays unlicensed).
            string folder = LicenceFolder();
            // Recorded so the cleanup deletes the folder only when this test created it.
            bool madeFolder = !Directory.Exists(folder);
            Directory.CreateDirectory(folder);
            // A random name keeps the file apart from licence files already in the folder.
            string licence = Path.Combine(folder, "tier_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".lic");
            File.WriteAllText(licence, "SERVER thishost 000000000000\n");
            // A sorted snapshot, compared after both calls to show that no file was added, removed
            // or renamed.
            var before = Directory.GetFiles(folder).OrderBy(n => n).ToArray();
            try
            {
                var headers = new WebHeaderCollection { { HttpRequestHeader.UserAgent, "tests" } };

                var upgrade = RequestProcessor.UpgradeLicenseFile(Analyzer(new BaseRequest(), MessageTypes.UPGRADE_LICENSE_FILE_REQUEST), headers);
                var downgrade = RequestProcessor.DowngradeLicenseFile(Analyzer(new BaseRequest(), MessageTypes.DOWNGRADE_LICENSE_FILE_REQUEST), headers);

                // A tier change starts only from one licence type (upgrade: 3.0.17 and below; downgrade: trial); the
                // server found none, so it answers before it asks the licence generator anything.
                Assert.Equal((int)MessageErrorCodes.FailedToUpgradeDowgradeFile, upgrade.Error.Code);
                // Both the error code and the exact message are checked, because upgrade and
                // downgrade share the code.
                Assert.Equal("Upgrade is available only from BravaTia_Tracker_3_0_17_and_Below version", upgrade.Error.Message);
                Assert.Equal((int)MessageErrorCodes.FailedToUpgradeDowgradeFile, downgrade.Error.Code);
                Assert.Equal("Downgrade is available only from BravaTia_Tracker_Trial version", downgrade.Error.Message);
                // "installer-upgrade-request" also contains "upgrade-request", so these checks
                // rule out the installer request kind the second test expects as well.
                Assert.DoesNotContain("upgrade-request", _licgen.Requests);
                Assert.DoesNotContain("downgrade-request", _licgen.Requests);
                Assert.Equal(before, Directory.GetFiles(folder).OrderBy(n => n).ToArray());
                Assert.Equal("SERVER thishost 000000000000\n", File.ReadAllText(licence));
                // The file written above must not make the server licensed, or the refusal would
                // have another cause.
                Assert.False(BravaTiaLicensingManager.Instance("none").IsLicensed);
            }
            finally
            {
                File.Delete(licence);
                // The licence file is removed first, so the recursive delete only clears a folder
                // this test created.
                if (madeFolder) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void LicenceGenerator_RefusesTheUpgradeAndDowngrade_TheFileStaysAsItWas()
        {
            // The exchange UpgradeDowngradeLicenseFile has with the generator once the type check passes: the same 034
            // client, URL builder (LicgenEndpoints.json) and request contexts, with a licence file to upload.
            string folder = Path.Combine(Path.GetTempPath(), "tier_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // A temporary folder outside the server's licence folder, so the uploaded file cannot
            // change the server's licensed state.
            Directory.CreateDirectory(folder);
            string licence = Path.Combine(folder, "server.lic");
            File.WriteAllText(licence, "SERVER thishost 000000000000\nVENDOR_DEFINED BravaTia LICENSE_TYPE BravaTia_Tracker_Trial 1-jan-2030 key=0\n");
            try
            {
                var consumer = new LicenseConsumer(new LicGenApiUrlBuilder(), new RequestExecutor());
                // Confirms that the client reaches the process named in the endpoints file, so the
                // failures below are refusals and not an unreachable URL.
                Assert.True(consumer.IsLicenseGeneratorOnline());

                var analytics = new GoogleAnalyticsInfo(CategoryTypeEnum.Server_Events, true, "Upgrade BravaTia_Tracker_3_0_17_and_Below to BravaTia_Tracker_Trial", ActionTypeEnum.Click, "tests", "en");
                // The same file is uploaded for both calls; each call returns a result and reports
                // its error text through its out parameter.
                var upgraded = consumer.SendUpgradeLicenseRequest(new UpgradeLicenseRequestDataContext(new UploadLicenseFileInfo(new FileInfo(licence)), analytics), out string upgradeError);
                var downgraded = consumer.SendDowngradeLicenseRequest(new DowngradeLicenseRequestDataContext(new UploadLicenseFileInfo(new FileInfo(licence)), analytics), out string downgradeError);

                // A non-empty error is the refusal; its "error" value is the text the server maps to FreeLicenseAlreadyRedeemed.
                Assert.False(string.IsNullOrEmpty(upgradeError));
                Assert.False(string.IsNullOrEmpty(downgradeError));
                // Errors is a JSON token; Values() lists its values, and one of them must be
                // exactly the refusal text.
                Assert.Contains(upgraded.Errors.Values(), v => v.ToString() == "Free license already redeemed");
                Assert.Contains(downgraded.Errors.Values(), v => v.ToString() == "Free license already redeemed");
                // No download path, so no upgraded licence file was fetched.
                Assert.Null(upgraded.DownloadPath);
                // Unlike the first test, both request kinds reach the generator here.
                Assert.Contains("installer-upgrade-request", _licgen.Requests);
                Assert.Contains("installer-downgrade-request", _licgen.Requests);
                // Only the uploaded file remains: the refused requests wrote nothing next to it.
                Assert.Equal(new[] { "server.lic" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
