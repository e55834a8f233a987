using OnlineLicenseGeneratorConsumer.LicGenApi;

namespace Server.Installer.Bootstrapper.LicGenApi
{
    /// <summary>
    /// The installer's licence-generator addresses. UseQaLicgen is set from the command line
    /// (USE_TEST_LICENSE_SERVER=true|false); no QA address is named anywhere, so the addresses stay
    /// those of LicgenEndpoints.json.
    /// </summary>
    public class InstallerLicGenApiUrlBuilder : LicGenApiUrlBuilder
    {
        public bool UseQaLicgen { get; set; }
    }
}
