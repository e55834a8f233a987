/*
 * Wraps the source URI and target directory that DownloadLicenseFile reads; unlike most request
 * contexts it has no server identity.
 */
using OnlineLicenseGeneratorConsumer.DataParameters;


namespace OnlineLicenseGeneratorConsumer.RequestDataContexts
{
    public class DownloadLicenseFileRequestDataContext
    {
        public DownloadLicenseFileRequestDataContext(DownloadLicenseFileInfo downloadLicenseFileInfo)
        {
            DownloadLicenseFileInfo = downloadLicenseFileInfo;
        }

        public DownloadLicenseFileInfo DownloadLicenseFileInfo { get; }
    }
}
