/*
 * Static mapping from Adobe JSON records to the plugin's common license types. ConvertLicense
 * builds a feature from a product and its contract, and ConvertLicenseAllocation builds a per-user
 * usage entry. Quantities come from summing the product's license-quantity strings. Expiration
 * data comes from the contract's renewal dates, parsed and converted to UTC, and each helper logs
 * its failure before rethrowing it to the caller.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.AdobeCloud.JSON;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud.AdobeCloud
{
    public class AdobeCloudConverter
    {
        private static ILog _logger = PluginLogger.Instance();

        /// <summary>
        /// Every feature produced here carries this vendor string.
        /// </summary>
        private static readonly string _vendor = "Adobe Cloud";

        /// <summary>
        /// Name and ProductName come from the product's long name and long description. In-use
        /// count is the product's assignedQuantity, and Quantity is the sum of its license
        /// quantities. That sum is computed before the expiration list is built, because the single
        /// expiration entry reuses it.
        /// </summary>
        public static ILicenseManagerFeature ConvertLicense(ProductJSON licenseProduct, ContractJSON licenseContract)
        {
            ILicenseManagerFeature feature = new LicenseManagerFeature();
            try
            {
                feature.Name = licenseProduct.longName;
                feature.ProductName = licenseProduct.longDescription;
                feature.Vendor = _vendor;
                feature.NumberOfLicensesInUse = licenseProduct.assignedQuantity;
                feature.Quantity = GetLicenseQuantities(licenseProduct);
                feature.LicenseType = LicenseTypes.Named;
                feature.ExpirationDates = GetExpirationDatesForSubscription(licenseContract, feature.Quantity);
            }
            catch (Exception exc)
            {
                _logger.Error("Error converting Adobe cloud license to feature", exc);
                throw;
            }
            return feature;
        }

        /// <summary>
        /// Each user counts as exactly one named license. The user's name, built as first name, a
        /// space, then last name, fills both LicenseUser and WorkstationName, so a user with no
        /// names gives a single space.
        /// </summary>
        public static ILicenseInUse ConvertLicenseAllocation(UserJSON user)
        {
            ILicenseInUse licenseInUse = new LicenseUsage();
            try
            {
                licenseInUse.NumOfLicenses = 1;
                string userName = user.firstName + " " + user.lastName;
                licenseInUse.LicenseUser = new User(userName);
                licenseInUse.WorkstationName = userName;
                licenseInUse.LicenseType = LicenseTypes.Named;
            }
            catch (Exception exc)
            {
                _logger.Error("Error converting Adobe cloud allocation to license in use", exc);
                throw;
            }
            return licenseInUse;
        }

        /// <summary>
        /// Always returns a one-element list covering the contract's current term. Issue date is
        /// the previous anniversary, and expiry is one second before the next one. For example, an
        /// anniversary at 00:00:00 becomes an expiry at 23:59:59 of the day before.
        /// </summary>
        private static List<IExpirationDate> GetExpirationDatesForSubscription(ContractJSON licenseContract, int quantity)
        {
            try
            {
                DateTime expirationDate = ParseDate(licenseContract.renewalInfo.anniversaryDate);
                expirationDate = expirationDate.AddSeconds(-1);
                DateTime issuingDate = ParseDate(licenseContract.renewalInfo.previousAnniversaryDate);
                var featureExpirationDate = new FeatureExpirationDate
                {
                    ExpirationDate = expirationDate,
                    Quantity = quantity,
                    IssuingDate = issuingDate,
                    SN = licenseContract.id,
                    VendorInfo = BuildVendorInfo(licenseContract)
                };
                return new List<IExpirationDate> { featureExpirationDate };
            }
            catch (Exception exc)
            {
                _logger.Error($"Error getting expiration dates for contract: {licenseContract.id}", exc);
                throw;
            }
        }

        /// <summary>
        /// Builds one display line from the contract, shaped as "Organization: &lt;org&gt;, Status:
        /// &lt;status&gt;, Contact: &lt;first&gt;&lt;last&gt; email: &lt;email&gt;". The first and
        /// last names are appended directly, with no separator between them.
        /// </summary>
        private static string BuildVendorInfo(ContractJSON contract)
        {
            StringBuilder result = new StringBuilder();
            result.Append("Organization: " + contract.orgName);
            result.Append(", Status: " + contract.status);
            result.Append(", Contact: " + contract.ownerInfo.firstName + contract.ownerInfo.lastName);
            result.Append(" email: " + contract.ownerInfo.email);
            return result.ToString();
        }

        /// <summary>
        /// DateTime.Parse uses the current culture. ToUniversalTime treats an unspecified-kind
        /// result as local time, while a string carrying an offset or Z is first parsed to local
        /// time and then converted back to UTC.
        /// </summary>
        private static DateTime ParseDate(string dateToParse)
        {
            DateTime result;
            try
            {
                result = DateTime.Parse(dateToParse);
                result = result.ToUniversalTime();
            }
            catch (Exception exc)
            {
                _logger.Error($"Error parsing the datetime: {dateToParse}", exc);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Sums every non-null entry's quantity string. For example, entries "10", null and "5"
        /// give 15. A non-numeric string raises a FormatException, which is logged with the bad
        /// value and rethrown.
        /// </summary>
        private static int GetLicenseQuantities(ProductJSON licenseProduct)
        {
            int result = 0;
            foreach (var quantityInfo in licenseProduct.licenseQuantities)
            {
                try
                {
                    if (quantityInfo != null)
                        result += int.Parse(quantityInfo.quantity);
                }
                catch (Exception exc)
                {
                    _logger.Error($"Failed to parse license quantity value: {quantityInfo.quantity}", exc);
                    throw;
                }
            }
            return result;
        }
    }
}
