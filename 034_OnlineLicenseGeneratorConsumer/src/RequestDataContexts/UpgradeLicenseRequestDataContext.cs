/*
 * Request context for a license upgrade: the file to upload plus the analytics event inherited
 * from GoogleAnalyticsRequestDataContext, with server details passed to the base only when the
 * second constructor is used.
 */
using OnlineLicenseGeneratorConsumer.DataParameters;

namespace OnlineLicenseGeneratorConsumer.RequestDataContexts
{
    public class UpgradeLicenseRequestDataContext : GoogleAnalyticsRequestDataContext
    {
        public UpgradeLicenseRequestDataContext(UploadLicenseFileInfo licenseFileInfo, GoogleAnalyticsInfo googleAnalyticsInfo) : base(googleAnalyticsInfo)
        {
            UploadLicenseFileInfo = licenseFileInfo;
        }
        public UpgradeLicenseRequestDataContext(UploadLicenseFileInfo licenseFileInfo, ServerInfo serverInfo, GoogleAnalyticsInfo googleAnalyticsInfo) : base(serverInfo, googleAnalyticsInfo)
        {
            UploadLicenseFileInfo = licenseFileInfo;
        }

        public UploadLicenseFileInfo UploadLicenseFileInfo { get; }
    }
}
