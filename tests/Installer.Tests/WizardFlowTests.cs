/*
 * Tests drive the installer's Model and WizardViewModel directly and make the licence-consumer
 * calls that the wizard pages make, then check which branch each result selects. The LicgenStandIn
 * class fixture starts one python3 licgen process for the whole class. NewModel writes that
 * process's URL into LicgenEndpoints.json before it builds a Model, so that Model's
 * LicenseConsumer talks to the process. Other tests cover step navigation, the embedded licence
 * agreement, registration field validation and offline licence files, which are written to fresh
 * temp folders. The JSON file is shared, so tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Linq;
using BravaTia.LicenseManager.Enums;
using OnlineLicenseGeneratorConsumer.DataParameters;
using OnlineLicenseGeneratorConsumer.RequestDataContexts;
using Server.Installer.Bootstrapper;
using Server.Installer.Bootstrapper.ViewModels;
using Xunit;

// LicgenEndpoints.json and the licence manager's timer are per process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests
{
    // Starts stubs/licgen/licgen.py (python3) on a free loopback port; it refuses every licence.
    public class LicgenStandIn : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can kill the script after the last test of the class.
        /// </summary>
        public readonly Process Process;
        /// <summary>
        /// The base address that NewModel writes into the endpoints file and that the download test
        /// extends with an API path.
        /// </summary>
        public readonly string Url;

        public LicgenStandIn()
        {
            // The search starts at the test binaries' folder and climbs through its ancestors
            // until one holds stubs/licgen/licgen.py.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The trailing '/' is trimmed first; otherwise GetDirectoryName of "/a/b/" returns
            // "/a/b" and the loop would never climb.
            while (!File.Exists(Path.Combine(dir, "stubs", "licgen", "licgen.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            // Standard output is redirected without the shell so that the constructor can read
            // what the script prints; the script's path is quoted so that spaces survive.
            Process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(dir, "stubs", "licgen", "licgen.py")}\" 0")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the script prints its first line. The fifth space-separated
            // word (index 4) of that line is taken as the URL, so the constructor waits until the
            // script is listening.
            Url = Process.StandardOutput.ReadLine().Split(' ')[4];
        }

        /// <summary>
        /// Called by xUnit once, after every test in the class has run.
        /// </summary>
        public void Dispose() => Process.Kill();
    }

    // WPF types (Cursor, Color, SolidColorBrush) sit in the fields of every wizard page and of
    // Application, so Mono cannot load those classes; Model and WizardViewModel load, and the
    // pages' decisions are followed here through the calls they make.
    public class WizardFlowTests : IClassFixture<LicgenStandIn>
    {
        readonly LicgenStandIn _licgen;
        /// <summary>
        /// xUnit injects the same fixture instance into each test, so all tests share one licgen
        /// process.
        /// </summary>
        public WizardFlowTests(LicgenStandIn licgen) => _licgen = licgen;

        // The installer reads LicgenEndpoints.json beside the 034 assembly when Model is built.
        static Model NewModel(string url)
        {
            // The file is overwritten on each call, so the most recent URL wins. The URL is
            // spliced into the JSON text as it is, without escaping. The write must come before
            // new Model(), or the Model would read whatever URL an earlier test left behind.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicgenEndpoints.json"), "{\"ServerUrl\":\"" + url + "\"}");
            return new Model();
        }

        /// <summary>
        /// Each call makes a new folder named with a GUID under the temp directory; nothing here
        /// deletes it.
        /// </summary>
        static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "inst-" + Guid.NewGuid())).FullName;

        [Fact]
        public void Wizard_NextAndBack_MoveOneStep_AndBackStopsAtTheFirstPage()
        {
            // A plain Model is used here, so the URL in the endpoints file has no role in this
            // navigation test.
            var wizard = new WizardViewModel(new RootViewModel { Model = new Model() });
            var changed = 0;
            // Only CurrentStep notifications are counted; notifications for other properties add
            // 0.
            wizard.PropertyChanged += (s, e) => changed += e.PropertyName == "CurrentStep" ? 1 : 0;

            // At the starting step, Back is disabled before anything is set.
            Assert.False(wizard.BackCommand.CanExecute(null));
            // Four CurrentStep notifications are expected in total, one for each of this set, the
            // Next and the two Backs, even though the second Back leaves the step at
            // TermsAndConditions.
            wizard.CurrentStep = (int)WizardStepsEnum.Welcome;
            wizard.NextCommand.Execute(null);
            Assert.Equal(WizardStepsEnum.InstallDir, (WizardStepsEnum)wizard.CurrentStep);
            wizard.BackCommand.Execute(null);
            wizard.BackCommand.Execute(null);
            Assert.Equal(WizardStepsEnum.TermsAndConditions, (WizardStepsEnum)wizard.CurrentStep);
            Assert.Equal(4, changed);
        }

        [Fact]
        public void LicenceAgreement_IsTheSecondResource_AndRtfAfterItsHeader()
        {
            // WelcomeViewModel and TermsAndConditionsViewModel: resource [1], its first 261 characters dropped, the rest loaded as RTF.
            var assembly = typeof(Model).Assembly;
            // Index 1 relies on the order in which GetManifestResourceNames lists the resources.
            // Substring(261) skips the header so that the text that follows must begin with the
            // RTF signature.
            using (var stream = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames()[1]))
                Assert.StartsWith(@"{\rtf", new StreamReader(stream).ReadToEnd().Substring(261));
        }

        [Fact]
        public void Registration_RefusedByLicgen_LeadsToActivationError_AndActivationCodeToItsPopup()
        {
            // The consumer belongs to a Model whose endpoints file points at the fixture's script.
            var consumer = NewModel(_licgen.Url).LicenseConsumer;
            string error;

            // RootViewModel.ActivateRegistrationStep: the analytics ping is the online probe.
            consumer.SendGoogleAnalyticsData(new GoogleAnalyticsRequestDataContext(new GoogleAnalyticsInfo(
                CategoryTypeEnum.Free, true, "Activation Check online status", "View", "BravaTia", "en")), out error);
            // An empty error means the probe succeeded, so the wizard treats the machine as
            // online.
            Assert.True(string.IsNullOrEmpty(error));

            // RegistrationViewModel.ExecuteNextCommand: an error without "redeem" goes to ActivationError.
            var customer = consumer.SendCustomerData(new CustomerRequestDataContext(
                new CustomerInfo("Ann", "Lee", "ann@example.com", "0123456789", "Acme", false), new ProductInfo("LM_SERVER", "Trial"),
                new GoogleAnalyticsInfo(CategoryTypeEnum.GA_Pixel, true, "Activation Click Next", "Click", "BravaTia", "en")), out error);
            // Registration must fail: an error is returned and no download path is set.
            Assert.False(string.IsNullOrEmpty(error));
            Assert.Null(customer.DownloadPath);
            // Joining error and Errors checks both fields at once for the "redeem" branch.
            Assert.DoesNotContain("redeem", error + customer.Errors);

            // OnlineActivationViewModel.DownlaodLicense: WRONG_CODE keeps the page and opens the code popup.
            var validation = consumer.SendValidationData(new ValidationRequestDataContext(new ValidationInfo("ABC123", "Trial"),
                new GoogleAnalyticsInfo(CategoryTypeEnum.Installer, true, "Finish", "Click", "BravaTia", "en")), out error);
            // WRONG_CODE may arrive in either the out error or the result's Errors; the
            // concatenation accepts both.
            Assert.Contains("WRONG_CODE", error + validation.Errors);

            // RegistrationViewModel.ValidationTask: the e-mail poll and the download are refused, nothing is saved.
            var license = Directory.CreateDirectory(Path.Combine(NewFolder(), "License"));
            // The e-mail validation poll returns no download path, so no file would be fetched.
            Assert.Null(consumer.SendEmailValidationData(new EmailValidationRequestDataContext("Trial"), out error).DownloadPath);
            // The download uses the script's own download route with token T. The folder is a
            // fresh License directory, so any file in it could only come from this call.
            consumer.DownloadLicenseFile(new DownloadLicenseFileRequestDataContext(new DownloadLicenseFileInfo(
                new Uri(_licgen.Url + "/licgenweb/api/provisions/download-license?token=T"), license)), out error);
            // The refused download reports an error instead of throwing.
            Assert.False(string.IsNullOrEmpty(error));
            // The refusal leaves no partial licence file behind.
            Assert.Empty(license.GetFiles());
        }

        [Fact]
        public void LicgenUnreachable_ProbeFails_SoRegistrationGoesOffline()
        {
            string error;
            // The URL is a loopback port where the test expects no listener, so the probe's
            // connection fails.
            NewModel("http://127.0.0.1:1").LicenseConsumer.SendGoogleAnalyticsData(new GoogleAnalyticsRequestDataContext(
                new GoogleAnalyticsInfo(CategoryTypeEnum.Free, true, "Activation Check online status", "View", "BravaTia", "en")), out error);
            // A non-empty error is what sends registration to its offline path.
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void RegistrationForm_NextNeedsEveryFieldValid()
        {
            // A fresh Model holds no valid fields yet.
            var model = new Model();
            // The setters check their input and throw ApplicationException for a digit in a name,
            // a space in a phone number, or an e-mail address with nothing after '@'.
            Assert.Throws<ApplicationException>(() => model.FirstName = "J0hn");
            Assert.Throws<ApplicationException>(() => model.PhoneNumber = "+12 345");
            Assert.Throws<ApplicationException>(() => model.Email = "ann@");
            // The rejected values leave the form invalid, so Next stays unavailable.
            Assert.False(model.IsValidOnlineMode());

            // The form becomes valid only once all five fields, company included, hold acceptable
            // values.
            model.CompanyName = "Acme";
            model.FirstName = "Ann";
            model.LastName = "Lee";
            model.Email = "ann@example.com";
            model.PhoneNumber = "+4912345678901";
            Assert.True(model.IsValidOnlineMode());
        }

        // Lines for this host and NIC whose keys were not made by the vendor.
        static string TamperedLicence()
        {
            // The first network interface that is neither loopback nor tunnel is used. First
            // throws if the machine has no such interface.
            var mac = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel).GetPhysicalAddress();
            // The SERVER line names this machine and that interface's address, so host matching
            // can pass and only the keys can cause a refusal.
            return $"SERVER {Environment.MachineName} {mac}\n" +
                "VENDOR_DEFINED name=LICENSE_TYPE version=99 vendor=BravaTia masterid=1 exp=permanent date_issued=2020-01-01 value=Node key=\"AAAA\"\n" +
                "FEATURE name=USER version=99 vendor=BravaTia quantity=5 exp=permanent policy=overwrite date_issued=2020-01-01 key=\"AAAA\"\n";
        }

        /// <summary>
        /// Two bad files: one with wrong keys, and one with only a FEATURE line and no SERVER line.
        /// </summary>
        [Theory]
        [InlineData("tampered")]
        [InlineData("no server line")]
        public void OfflineLicenceFile_Invalid_IsRefused_AndNoActiveLicenceIsFound(string kind)
        {
            // A fresh folder, so GetActiveLicenseFile can find nothing except the file written
            // here.
            var folder = NewFolder();
            var file = Path.Combine(folder, "user.lic");
            // The file is written to the folder under the name user.lic.
            File.WriteAllText(file, kind == "tampered" ? TamperedLicence() : "FEATURE name=USER version=99 vendor=BravaTia quantity=5\n");

            // RegistrationViewModel.SelectLicenseFile: only these statuses make the picked file valid.
            var status = new Server.Installer.Bootstrapper.LicenseManagement.LicenseFilesManager(file,
                BravaTia.LicenseManager.LicenseFilesManager.NoneCustomerId).GetLicenseInfo().Status;
            // Any status outside these four means the wizard rejects the file the user picked.
            Assert.DoesNotContain(status, new[] { LicenseStatus.Valid, LicenseStatus.ExpiresOnFirstUse, LicenseStatus.Expiring, LicenseStatus.Expired });

            // RootViewModel.OnApplyCompleted: no active licence in License\ means Registration, not Finish.
            Assert.Null(new Model().GetActiveLicenseFile(folder).Key);
        }
    }
}
