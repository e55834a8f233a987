/*
 * Lists the URIs a license client needs: base addresses for the server, the license generator, its
 * API and its web client, and one read-only URI per endpoint.
 */
using System;

namespace OnlineLicenseGeneratorConsumer.LicGenApi
{
    /// <summary>
    /// LicGenApiUrlBuilder implements this interface, building the endpoint URIs from the base
    /// ones.
    /// </summary>
    public interface ILicGenApiUrlBuilder
    {
        Uri ServerUri { get; }

        Uri LicGenUri { get; }

        Uri LicGenApiUri { get; }

        Uri WebClientApiUri { get; }
        
        Uri InstallerOnlineRequestUri { get; }

        Uri InstallerOnlineRequestWithGoogleDataUri { get; }

        Uri IsServerNewerVersionExist { get; }

        Uri InstallerRequestUri { get; }

        Uri WebClientRequestApiUri { get; }

        Uri InstallerValidationRequestUri { get; }

        Uri InstallerEmailValidationRequestUri { get; }

        Uri DownloadLicenseFileRequestUri { get; }

        Uri UpgradeLicenseRequestUri { get; }

        Uri DowngradeLicenseRequestUri { get; }

        Uri MarketingEmailFlagUri { get; }

        Uri WebClientLicenseRequestUri { get; }

    }
}
