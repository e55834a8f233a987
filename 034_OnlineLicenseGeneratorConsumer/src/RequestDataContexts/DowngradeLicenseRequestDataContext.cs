/*
 * Carries the license file to upload for a downgrade. SendDowngradeLicenseRequest builds its
 * analytics call from this context's ServerInfo and GoogleAnalyticsInfo, then uploads the file.
 */
using OnlineLicenseGeneratorConsumer.DataParameters;

namespace OnlineLicenseGeneratorConsumer.RequestDataContexts
{
    public class DowngradeLicenseRequestDataContext : GoogleAnalyticsRequestDataContext
    {
        public DowngradeLicenseRequestDataContext(UploadLicenseFileInfo licenseFileInfo, GoogleAnalyticsInfo googleAnalyticsInfo)
            : base(googleAnalyticsInfo)
        {
            UploadLicenseFileInfo = licenseFileInfo;
        }

        public DowngradeLicenseRequestDataContext(UploadLicenseFileInfo licenseFileInfo, ServerInfo serverInfo,
                                                  GoogleAnalyticsInfo googleAnalyticsInfo)
            : base(serverInfo, googleAnalyticsInfo)
        {
            UploadLicenseFileInfo = licenseFileInfo;
        }

        /// <summary>
        /// Only its LicenseFileInfo is read by the downgrade call.
        /// </summary>
        public UploadLicenseFileInfo UploadLicenseFileInfo { get; }
    }
}
