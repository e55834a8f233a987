using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using OnlineLicenseGeneratorConsumer;
using OnlineLicenseGeneratorConsumer.DataParameters;
using OnlineLicenseGeneratorConsumer.LicGenApi;
using OnlineLicenseGeneratorConsumer.RequestController;
using OnlineLicenseGeneratorConsumer.RequestDataContexts;
using Xunit;

namespace LicenseManager.Tests
{
    // Starts stubs/licgen/licgen.py (python3) on a free loopback port.
    public class LicgenStandIn : IDisposable
    {
        /// <summary>
        /// The python3 process, kept so Dispose can kill it.
        /// </summary>
        public readonly Process Process;
        public readonly string Url;

        public LicgenStandIn()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "licgen", "licgen.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            Process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(dir, "stubs", "licgen", "licgen.py")}\" 0")
                { UseShellExecute = false, RedirectStandardOutput = true });
            Url = Process.StandardOutput.ReadLine().Split(' ')[4];
        }

        public void Dispose() => Process.Kill();
    }

    public class LicgenConsumerTests : IClassFixture<LicgenStandIn>
    {
        readonly LicgenStandIn _licgen;
        public LicgenConsumerTests(LicgenStandIn licgen) => _licgen = licgen;

        /// <summary>
        /// Fixed analytics data for the request contexts that carry it.
        /// </summary>
        static readonly GoogleAnalyticsInfo Ga = new GoogleAnalyticsInfo(CategoryTypeEnum.Server_Events, true, "Upgrade", ActionTypeEnum.Click, "ua", "en");

        // As 029 and 037 wire it: the root comes from LicgenEndpoints.json beside the 034 assembly.
        static LicenseConsumer Consumer(string url)
        {
            // Rewrites the endpoint file beside the client's assembly on every call, so the URL
            // written last is the one the next client uses.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(LicenseConsumer).Assembly.Location), "LicgenEndpoints.json"), "{\"ServerUrl\":\"" + url + "\"}");
            return new LicenseConsumer(new LicGenApiUrlBuilder(), new RequestExecutor());
        }

        [Fact]
        public void OnlineCheck_IsTrue()
        {
            Assert.True(Consumer(_licgen.Url).IsLicenseGeneratorOnline());
        }

        [Fact]
        public void Registration_ActivationCode_AndEmailValidation_AreRefused()
        {
            var consumer = Consumer(_licgen.Url);
            var customer = consumer.SendCustomerData(new CustomerRequestDataContext(new CustomerInfo("A", "B", "a@b.example", "1", "C", false),
                new ProductInfo("LM_SERVER", "Trial"), Ga), out string error);
            // A refusal shows up in the out error, while the response object is still returned
            // with its errors filled in.
            Assert.NotEmpty(error);
            Assert.Null(customer.DownloadPath);
            Assert.NotNull(customer.Errors["generic"]);

            var validation = consumer.SendValidationData(new ValidationRequestDataContext(new ValidationInfo("ABC123", "Trial"), Ga), out error);
            Assert.NotEmpty(error);
            // The validation refusal carries the code WRONG_CODE under the generic key.
            Assert.Equal("WRONG_CODE", (string)validation.Errors["generic"]);

            var email = consumer.SendEmailValidationData(new EmailValidationRequestDataContext("Trial"), out error);
            Assert.NotEmpty(error);
            Assert.Null(email.DownloadPath);
        }

        [Fact]
        public void Download_IsRefused_AndNoFileIsWritten()
        {
            var target = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "licgen-" + Guid.NewGuid()));
            // The token T leads to a refusal. The target folder is empty before the call.
            var file = Consumer(_licgen.Url).DownloadLicenseFile(new DownloadLicenseFileRequestDataContext(
                new DownloadLicenseFileInfo(new Uri(_licgen.Url + "/licgenweb/api/provisions/download-license?token=T"), target)), out string error);
            Assert.Null(file);
            Assert.Contains("errors", error);
            // Nothing may be left in the target, not even a partial file.
            Assert.Empty(target.GetFiles());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpgradeAndDowngrade_AreRefused_WithTheTextTheServerMatches(bool upgrade)
        {
            // GetTempFileName creates an empty file, which is enough for the upload to have
            // something to send.
            string lic = Path.GetTempFileName();
            var upload = new UploadLicenseFileInfo(new FileInfo(lic));
            var consumer = Consumer(_licgen.Url);
            string error;
            var response = upgrade
                ? consumer.SendUpgradeLicenseRequest(new UpgradeLicenseRequestDataContext(upload, Ga), out error)
                : consumer.SendDowngradeLicenseRequest(new DowngradeLicenseRequestDataContext(upload, Ga), out error);
            Assert.NotEmpty(error);
            Assert.Null(response.DownloadPath);
            // Both directions report the same text under the error key, and this text is what the
            // server compares against.
            Assert.Equal("Free license already redeemed", (string)response.Errors["error"]);
        }

        [Fact]
        public void UnreachableLicgen_IsOffline_AndCallsReportAnError()
        {
            // Binding port 0 gets a free port number from the system. Stopping the listener right
            // away leaves that port with nothing listening, so connections to it are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var consumer = Consumer("http://127.0.0.1:" + port);

            Assert.False(consumer.IsLicenseGeneratorOnline());
            // On a connection failure the call returns null instead of a refused response, and the
            // error text is set.
            Assert.Null(consumer.SendValidationData(new ValidationRequestDataContext(new ValidationInfo("ABC123", "Trial"), Ga), out string error));
            Assert.NotEmpty(error);
        }
    }
}
