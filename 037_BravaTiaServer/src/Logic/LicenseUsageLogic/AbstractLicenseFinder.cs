/*
 * Chooses the matching strategy for a license server and holds the logger, server settings and
 * customer name that every strategy shares. Create picks the concrete finder from the server's
 * license-file flag. Subclasses implement FindLicenseForActiveLicense to map one reported usage
 * onto stored licenses, and CheckMultipoolValidity lets them reject a match that spans several
 * pools.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Shared.Public.Enums;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public abstract class AbstractLicenseFinder
    {
        protected log4net.ILog _lmlogger = null;
        protected LicenseServer _configServer = null;
        protected string _customerName = null;

        protected AbstractLicenseFinder(log4net.ILog lmlogger, LicenseServer configServer, string customerName)
        {
            _lmlogger = lmlogger;
            _configServer = configServer;
            _customerName = customerName;
        }

        /// <summary>
        /// Only the character '1' in HasLicenseFile selects LicenseFinder; any other value gives
        /// NoLicenseFileLicenseFinder.
        /// </summary>
        public static AbstractLicenseFinder Create(log4net.ILog lmlogger, LicenseServer configServer, string customerName)
        {
            AbstractLicenseFinder licenseFinder;
            if (configServer.HasLicenseFile == '1')
                licenseFinder = new LicenseFinder(lmlogger, configServer, customerName);
            else
                licenseFinder = new NoLicenseFileLicenseFinder(lmlogger, configServer, customerName);
            return licenseFinder;
        }

        /// <summary>
        /// A list of zero or one license is always valid. With two or more, the first license's
        /// vendor must be in the customer's multi-pool vendor list, and a null list rejects the
        /// match. The licensing manager is queried even when the count makes the list irrelevant.
        /// </summary>
        public static bool CheckMultipoolValidity(IList<License> licensesInPool, string customerName)
        {
            bool result = true;
            List<string> multiPoolVendors = BravaTiaLicensingManager.Instance(customerName).LicensedMultiplePoolVendors;
            if (licensesInPool.Count > 1)
            {
                if (multiPoolVendors == null || !multiPoolVendors.Contains(licensesInPool[0].Vendor))
                {
                    result = false;
                }
            }
            return result;
        }

        public abstract System.Tuple<License, IList<License>> FindLicenseForActiveLicense(IList<ILicenseManagerFeature> featuresInOutput, IList<License> licensesInDB, ILicenseManagerFeature licenseInOutput, ILicenseInUse licInUse);
    }
}
