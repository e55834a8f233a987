/*
 * Declares the client side of the license generator service: an online check plus calls for
 * version checks, analytics, customer data, validation, e-mail validation, license download,
 * upgrade and downgrade, and the marketing-email flag. Each call takes a request data context, and
 * every call apart from the online check returns its result while passing an error text back
 * through an out parameter.
 */
using OnlineLicenseGeneratorConsumer.RequestDataContexts;

namespace OnlineLicenseGeneratorConsumer
{
    public interface ILicenseConsumer
    {
        bool IsLicenseGeneratorOnline();

        ResponseDataContexts.CheckNewerVersionResponseDataContext IsServerNewerVersionExist(CheckNewerVersionRequestDataContext dataContext, out string error);

        ResponseDataContexts.LicGenResponseDataContext SendGoogleAnalyticsData(GoogleAnalyticsRequestDataContext dataContext, out string error);

        ResponseDataContexts.CustomerLicGenResponseDataContext SendCustomerData(CustomerRequestDataContext dataContext, out string error);

        ResponseDataContexts.LicenseLicGenResponseDataContext SendValidationData(ValidationRequestDataContext dataContext, out string error);

        ResponseDataContexts.LicenseLicGenResponseDataContext SendEmailValidationData(EmailValidationRequestDataContext dataContext, out string error);

        /// <summary>
        /// Returns a FileInfo rather than a response data context.
        /// </summary>
        System.IO.FileInfo DownloadLicenseFile(DownloadLicenseFileRequestDataContext dataContext, out string error);

        ResponseDataContexts.LicenseLicGenResponseDataContext SendDowngradeLicenseRequest(DowngradeLicenseRequestDataContext dataContext, out string error);

        ResponseDataContexts.LicenseLicGenResponseDataContext SendUpgradeLicenseRequest(UpgradeLicenseRequestDataContext dataContext, out string error);

        ResponseDataContexts.MarketingEmailFlagResponseDataContext IsMarketingEmail(MarketingEmailFlagRequestDataContext dataContext, out string error);
    }
}
