/*
 * Immutable description of a license file download: its source URI and, optionally, the directory
 * to put it in.
 */
using System;
using System.IO;

namespace OnlineLicenseGeneratorConsumer.DataParameters
{
    public class DownloadLicenseFileInfo
    {
        public DownloadLicenseFileInfo(Uri fileDownloadUri, DirectoryInfo fileDownloadTargetDirPath)
        {
            FileDownloadUri = fileDownloadUri;
            FileDownloadTargetDirPath = fileDownloadTargetDirPath;
        }

        /// <summary>
        /// Leaves the target directory null; a malformed string makes new Uri throw.
        /// </summary>
        public DownloadLicenseFileInfo(string fileDownloadUri)
        {
            FileDownloadUri = new Uri(fileDownloadUri);
        }

        public Uri FileDownloadUri { get; }

        public DirectoryInfo FileDownloadTargetDirPath { get; }
    }
}
