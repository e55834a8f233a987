/*
 * Matches one usage reported by a license manager that has a license file to a single stored
 * license and the list of licenses it may belong to. Stored licenses are filtered on name, vendor,
 * version, vendor string, type and host ID, narrowed by additional key for HASP, and sorted. A
 * single match is taken directly. Several matches are resolved through package parents seen in the
 * same output, and failing that a looser name-and-vendor search is used. A match spanning
 * unlicensed pools sets JALDERENLicensed to '0' on its licenses and returns null.
 */
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class LicenseFinder : AbstractLicenseFinder
    {
        public LicenseFinder(ILog lmlogger, LicenseServer configServer, string customerName)
            : base(lmlogger, configServer, customerName)
        {
        }

        public override Tuple<License, IList<License>> FindLicenseForActiveLicense(IList<ILicenseManagerFeature> featuresInOutput, IList<License> licensesInDB, ILicenseManagerFeature licenseInOutput, ILicenseInUse licInUse)
        {
            // Filled by whichever step below finds the match. Later steps test its count to know
            // whether an earlier step succeeded.
            List<License> correspondingLicenses = new List<License>();
            Tuple<License, IList<License>> result = null;
            License license = null;

            try
            {
                // A stored license passes only if every test holds: its name matches the feature;
                // its vendor matches the usage's vendor, or the feature's when the usage has none;
                // versions are equal or both empty; vendor strings match unless the usage has
                // none; and its type matches the usage unless it is a package parent or component.
                IList<License> potentialLicenses = licensesInDB.Where((lidb) =>
                {
                    if (lidb.Name.Equals(licenseInOutput.Name))
                    {
                        if (lidb.Vendor.Equals(licInUse.LicenseVendor ?? licenseInOutput.Vendor))
                        {
                            if ((string.IsNullOrEmpty(lidb.Version) && string.IsNullOrEmpty(licInUse.LicenseVersion)) || string.Equals(lidb.Version, licInUse.LicenseVersion))
                            {
                                if (string.IsNullOrEmpty(licInUse.VendorString) || string.Equals(lidb.VendorString, licInUse.VendorString))
                                {
                                    if (lidb.LicenseType == LicenseTypes.PackageParent || lidb.LicenseType == LicenseTypes.PackageComponent || lidb.LicenseType == licInUse.LicenseType)
                                    {
                                        // The host matches by exact equality, by "=" plus the host
                                        // ID found case-insensitively after the first character,
                                        // or by one whitespace-separated token. Example: usage
                                        // host "ABC" matches stored "ID=ABC" (index 2) and "XYZ
                                        // ABC".
                                        return lidb.HostIDs == licInUse.HostID || (!string.IsNullOrEmpty(lidb.HostIDs) && (lidb.HostIDs.IndexOf("=" + licInUse.HostID, StringComparison.OrdinalIgnoreCase) > 0 || lidb.HostIDs.Split().Contains(licInUse.HostID)));
                                    }
                                }
                            }
                        }
                    }
                    return false;
                }).ToList();

                // This filter runs on the already filtered list, so a HASP usage whose additional
                // key matches nothing ends with no candidates and reaches the error log below.
                if (_configServer.LmType == "HASP") //additional check to the above logic; doesn't go inside the above check since HASP additional key is only one
                {
                    potentialLicenses = potentialLicenses.Where(l => l.AdditionalKey == licenseInOutput.AdditionalKey).ToList();
                }

                LicenseSortComparer licenseSortComparer = new LicenseSortComparer();
                // This order decides the winner whenever a later step takes the first candidate.
                potentialLicenses = potentialLicenses.OrderBy(l => l.SortOrder, licenseSortComparer).ToList();

                bool continueToCheck = true;

                if (potentialLicenses != null && potentialLicenses.Count > 0)
                {
                    if (potentialLicenses.Count == 1) //only single license matched this feature and usage
                    {
                        correspondingLicenses.Add(potentialLicenses[0]);
                        continueToCheck = false;
                        license = potentialLicenses[0];
                        result = Tuple.Create(license, (IList<License>)correspondingLicenses);
                    }

                    int nPackageChildren = 0;
                    License independentFeature = null;
                    if (continueToCheck)
                    {
                        foreach (License lic in potentialLicenses)
                        {
                            if (lic.PackageID != null && lic.PackageID != 0) //if this is a package component id
                            {
                                nPackageChildren++;
                                // SingleOrDefault throws if two stored licenses share this ID or
                                // two output features share the package name. The outer catch then
                                // logs the error and the method returns null.
                                string packageName = licensesInDB.Where(l => l.ID == lic.PackageID).Select(l => l.Name).SingleOrDefault();

                                ILicenseManagerFeature packageFeature = featuresInOutput.Where(l => l.Name == packageName).SingleOrDefault();
                                if (packageFeature != null)
                                {
                                    // The package counts as held by this usage only when user,
                                    // workstation, start time and linger time all match one active
                                    // license of the package feature.
                                    ILicenseInUse packageLic = packageFeature.ActiveLicenses.Where(l => l.LicenseUser.UserName == licInUse.LicenseUser.UserName && l.WorkstationName == licInUse.WorkstationName
                                    && l.LmStartTime == licInUse.LmStartTime && l.LingerTime == licInUse.LingerTime).SingleOrDefault();
                                    if (packageLic != null)
                                    { //found the parent package
                                        correspondingLicenses.Add(lic);
                                        license = lic;
                                        result = Tuple.Create(license, (IList<License>)correspondingLicenses);
                                        break;
                                    }
                                }
                            }
                            else //lic.PackageID == 0 - could be an independent feature along with its packages
                            {
                                // Only the last non-component candidate seen is kept.
                                independentFeature = lic;
                            }
                        }

                        // Falls back to the independent feature only when every other candidate is
                        // a package component and no parent package held this usage. Two or more
                        // independent candidates skip this step.
                        if (nPackageChildren == (potentialLicenses.Count - 1) && independentFeature != null && correspondingLicenses.Count == 0) //only one feature is independent
                        {
                            _lmlogger.InfoFormat("Feature: [{0}] appears once as an idependent feature [and {1} time(s) as package component]. Current usage [{2}@{3}] does not exist at any of the package parents so it will be related to this independent feature",
                                licenseInOutput.Name, nPackageChildren, licInUse.LicenseUser.UserName, licInUse.WorkstationName);
                            correspondingLicenses.Add(independentFeature);
                            license = independentFeature;
                            result = Tuple.Create(license, (IList<License>)correspondingLicenses);
                        }
                    }

                    if (correspondingLicenses.Count == 0) //cannot find license where license name = p.name and package name = f.name, so hopefully the same license does not exist twice in the database. Started with p.name and then try p.vendor+p.name with the closest version and then only with the closest version
                    {
                        // This search ignores version, host, type and HASP key, and it uses the
                        // feature's vendor even when the usage named another. Every hit joins the
                        // corresponding list, which can make the multi-pool check below reject the
                        // match.
                        List<License> similarLicenses = licensesInDB.Where(l => l.Vendor == licenseInOutput.Vendor && l.Name == licenseInOutput.Name).OrderBy(l => l.SortOrder, licenseSortComparer).ToList(); //we sort because LmLicensingManager does not send the version at all, so we will choose the closest one to FlexNet version that we received

                        correspondingLicenses.AddRange(similarLicenses);

                        try
                        {
                            // First throws when no hit has the usage's version and is also either
                            // a package parent with no host IDs or of the feature's type.
                            license = similarLicenses.Where(l => l.Version == licInUse.LicenseVersion && ((l.LicenseType == LicenseTypes.PackageParent && string.IsNullOrEmpty(l.HostIDs)) || l.LicenseType == licenseInOutput.LicenseType)).First();
                        }
                        catch (Exception)
                        {
                            license = potentialLicenses[0]; //if not found, take anything (even if version is wrong)
                        }

                        // If the looser search found nothing, the result pairs the fallback
                        // license with an empty list.
                        result = Tuple.Create(license, (IList<License>)correspondingLicenses);
                    }
                }
                else
                {
                    // Reached when no stored license passed the filters; result stays null.
                    _lmlogger.ErrorFormat("Couldn't pick a license where name: {0} for user: {1}. Looking for the following - Vendor name: {2}, additional key: {3}, license type: {4}, host ids: {5}, version: {6}",
                        licenseInOutput.Name, licInUse.LicenseUser.UserName, licenseInOutput.Vendor, licenseInOutput.AdditionalKey, licInUse.LicenseType, licInUse.HostID, licInUse.LicenseVersion);
                }

            }
            catch (Exception e)
            {
                _lmlogger.Error($"Error matching license for: {licenseInOutput.Name} used by: {licInUse.LicenseUser.UserName} on: {licInUse.WorkstationName}", e);
            }

            // This check sits outside the try, so it also runs after a caught exception. An empty
            // or single-license list always passes.
            if (!CheckMultipoolValidity(correspondingLicenses, _customerName))
            {
                LicenseRepository licenseRepository = new LicenseRepository(_customerName);
                foreach (License l in correspondingLicenses)
                {
                    // Only licenses not already at '0' are written back, with one repository
                    // update each.
                    if (l.JALDERENLicensed != '0')
                    {
                        l.JALDERENLicensed = '0';
                        licenseRepository.Update(l);
                    }
                }
                _lmlogger.ErrorFormat("Licenses for usage set to null due to \"MultiPool\" of feature:{0}. usage of user:{1}, workstation:{2}, start:{3} will not be handled.", licenseInOutput.Name, licInUse.LicenseUser.UserName, licInUse.WorkstationName, licInUse.LmStartTime);
                result = null;  //  -> licensinig is not online, no multiple pool activated
                correspondingLicenses = null;   //  -> ignore usages ->write only to history

            }
            return result;
        }
    }
}
