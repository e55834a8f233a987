/*
 * Resolves which stored License a feature reported by the license manager plugin refers to, for
 * servers handled without a license file. It first looks in the caller's in-memory list, matching
 * on server, vendor, name, version, additional key and license type. Only if nothing matches does
 * it ask the repository for the latest license with that server, vendor, name, version and key. A
 * license found that way is appended to the caller's list, so that list is changed in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using LicenseTypes = BravaTia.Shared.Public.Enums.LicenseTypes;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    internal class NoLicenseFileLicenseFinder : AbstractLicenseFinder
    {
        public NoLicenseFileLicenseFinder(ILog lmlogger, LicenseServer configServer, string customerName) : base(lmlogger, configServer, customerName)
        {
        }

        /// <summary>
        /// Finding the license
        /// </summary>
        /// <param name="featuresInOutput">The list of licenses reported by the LMU plugin</param>
        /// <param name="licensesInDB">The list of all the licenses that belong current license server in the DB.Remember this can be changing</param>
        public override Tuple<License, IList<License>> FindLicenseForActiveLicense(IList<ILicenseManagerFeature> featuresInOutput, IList<License> licensesInDB, ILicenseManagerFeature licenseInOutput, ILicenseInUse licInUse)
        {
            // Returns the found license, or null, with null as the second item; featuresInOutput
            // and licInUse play no part here.
            return new Tuple<License, IList<License>>(FindLicenseInDB(licensesInDB, licenseInOutput), null);
        }


        public License FindLicenseInDB(IList<License> licensesInDB, ILicenseManagerFeature licenseInOutput)
        {
            var licenseRepository = new LicenseRepository(_customerName);
            // Besides an exact type match, a stored UsagesControl license also matches a reported
            // NoLimit feature that has no active licenses. SingleOrDefault throws if two stored
            // licenses match.
            License licInDB = licensesInDB.Where(l => l.ParentServer.ID == _configServer.ID &&
                l.Vendor == licenseInOutput.Vendor &&
                l.Name == licenseInOutput.Name &&
                l.Version == licenseInOutput.Version &&
                l.AdditionalKey == licenseInOutput.AdditionalKey &&
                (l.LicenseType == licenseInOutput.LicenseType ||
                    (l.LicenseType == LicenseTypes.UsagesControl && licenseInOutput.LicenseType == LicenseTypes.NoLimit && (licenseInOutput.ActiveLicenses == null || licenseInOutput.ActiveLicenses.Count == 0)))).SingleOrDefault();

            if (licInDB == null)
            {
                // This fallback lookup does not compare license type.
                licInDB = licenseRepository.GetLatestByServerPortVendorName(_configServer, licenseInOutput.Vendor, licenseInOutput.Name, licenseInOutput.Version, licenseInOutput.AdditionalKey);
                if (licInDB != null)
                {
                    licensesInDB.Add(licInDB); //To avoid trying to find it again later
                    _lmlogger.Info(string.Format("Found old license for {0} on server {1}", licenseInOutput.Name, _configServer.Description));
                }
            }

            return licInDB;
        }
    }
}
