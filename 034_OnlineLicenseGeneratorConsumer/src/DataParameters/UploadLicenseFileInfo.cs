/*
 * Wraps the license file to upload; the FileInfo is stored without checking that the file exists.
 */
using System.IO;

namespace OnlineLicenseGeneratorConsumer.DataParameters
{
    public class UploadLicenseFileInfo
    {
        public UploadLicenseFileInfo(FileInfo licenseFileInfo)
        {
            LicenseFileInfo = licenseFileInfo;
        }

        public FileInfo LicenseFileInfo { get; }
    }
}
