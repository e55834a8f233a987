/*
 * Reads license quantity rows for a time window, joined to their license and license server, and
 * returns the ones that match a feature filter. One overload takes a list of feature descriptors
 * and the other takes a single feature name with an optional version, vendor and server. Both open
 * a session with a 120-second timeout, log any query error and return null in its place. After the
 * query they fill in a missing quantity end date from the parent license's end date. Two more
 * methods return a server's licenses that have no end date: those in a dup group, and all active
 * ones through an overload that takes a session.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using NHibernate.Criterion;
using System;

namespace BravaTia.Server.DAL.Repositories
{

    public sealed partial class LicenseRepository : RepositoryBase<License, int?>
    {
        /// <summary>
        /// Each descriptor becomes an AND of the fields it sets, and the descriptors are ORed
        /// together, so a row is kept if it fits any one of them.
        /// </summary>
        public IList<LicenseQuantity> GetLicenseQuantities(List<FeatureVendorServer> features, DateTime fromTimeUTC,
            DateTime toTimeUTC)
        {
            IList<LicenseQuantity> results = null;
            LicenseQuantity quantityAlias = null;
            License licenseAlias = null;
            LicenseServer serverAlias = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, true, defaultTimeout: 120))
            {
                using (session.BeginTransaction())
                {
                    try
                    {
                        var query = session.QueryOver<LicenseQuantity>(() => quantityAlias)
                            .JoinAlias(() => quantityAlias.ParentLicense, () => licenseAlias)
                            .JoinAlias(() => licenseAlias.ParentServer, () => serverAlias);
                        // Overlap test against the window: a row is kept if it starts at or before
                        // toTimeUTC and has no end or ends at or after fromTimeUTC. For a
                        // 10:00–12:00 window, a row from 09:00 to 10:30 is kept, and a row from
                        // 08:00 to 09:30 is dropped.
                        query.Where(() => quantityAlias.DateFromUTC <= toTimeUTC &&
                                          (quantityAlias.DateToUTC == null || quantityAlias.DateToUTC >= fromTimeUTC));
                        // Rows whose server Enabled value is SwitchState.DELETED are dropped.
                        query.Where(() => (int)serverAlias.Enabled != (int)SwitchState.DELETED);

                        var restrictions = new Disjunction();
                        foreach (var feature in features)
                        {
                            var conjunction = new Conjunction();

                            if (!string.IsNullOrEmpty(feature.Feature))
                            {
                                conjunction.Add(() => licenseAlias.Name == feature.Feature);
                                // The "AllVersions" value turns off version filtering. A null or
                                // empty Version matches only licenses whose version is null or
                                // empty. Version is only looked at when Feature is set.
                                if (feature.Version != "AllVersions")
                                {
                                    if (!string.IsNullOrEmpty(feature.Version))
                                    {
                                        conjunction.Add(() => licenseAlias.Version == feature.Version);
                                    }
                                    else
                                    {
                                        conjunction.Add(() => licenseAlias.Version == null || licenseAlias.Version == string.Empty);
                                    }
                                }
                            }

                            // Vendor, Server and AdditionalKey are skipped when null or empty, and
                            // LicenseType only when null, so an empty string never filters for
                            // empty values here.
                            if (!string.IsNullOrEmpty(feature.Vendor))
                            {
                                conjunction.Add(() => licenseAlias.Vendor == feature.Vendor);
                            }

                            if (!string.IsNullOrEmpty(feature.Server))
                            {
                                conjunction.Add(() => serverAlias.Description == feature.Server);
                            }

                            if (feature.LicenseType != null)
                            {
                                conjunction.Add(() => licenseAlias.LicenseType == feature.LicenseType);
                            }

                            if (!String.IsNullOrEmpty(feature.AdditionalKey))
                            {
                                conjunction.Add(() => licenseAlias.AdditionalKey == feature.AdditionalKey);
                            }

                            restrictions.Add(conjunction);
                        }

                        query.Where(restrictions);

                        results = query.List();
                    }
                    catch (Exception ex)
                    {
                        // The error is logged at Info level and the method returns null instead of
                        // throwing. Null also skips the end-date fill below.
                        _logger.Info("Error GetLicenseQuantityForDate:  dates: " + fromTimeUTC.ToString("G") + "   " + toTimeUTC.ToString("G"), ex);
                        results = null;
                    }
                }
            }


            if (results != null)
            foreach (var lq in results)
            {
                // A quantity with no end date under a license that has ended takes the license's
                // end. For example, a license ended at 12:00 gives its open quantity row a
                // DateToUTC of 12:00. Rows that already have their own end are left as they are.
                if (lq.ParentLicense.DateToUTC != null && lq.DateToUTC == null)
                {
                    lq.DateToUTC = lq.ParentLicense.DateToUTC;
                }
            }

            return results;
        }
        /// <summary>
        /// Same window test as the list overload, but featureName is always applied, even when
        /// null. This overload also runs without an explicit transaction.
        /// </summary>
        public IList<LicenseQuantity> GetLicenseQuantities(string serverName, string vendor, string featureName, DateTime fromTimeUTC,
            DateTime toTimeUTC, string featureVersion)
        {
            IList<LicenseQuantity> results = null;
            LicenseQuantity quantityAlias = null;
            License licenseAlias = null;
            LicenseServer serverAlias = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, defaultTimeout: 120))
            {
                try
                {

                    var query = session.QueryOver<LicenseQuantity>(() => quantityAlias)
                        .JoinAlias(() => quantityAlias.ParentLicense, () => licenseAlias)
                        .JoinAlias(() => licenseAlias.ParentServer, () => serverAlias);
                    query.Where(() => quantityAlias.DateFromUTC <= toTimeUTC &&
                                      (quantityAlias.DateToUTC == null || quantityAlias.DateToUTC >= fromTimeUTC));
                    query.Where(() => licenseAlias.Name == featureName);

                    if (featureVersion != "AllVersions")
                    {
                        if (!string.IsNullOrEmpty(featureVersion))
                        {
                            query.Where(() => licenseAlias.Version == featureVersion);
                        }
                        else
                        {
                            query.Where(() => licenseAlias.Version == null || licenseAlias.Version == string.Empty);
                        }
                    }

                    // vendor and serverName are checked only for null, so an empty string here
                    // filters for an empty vendor or server description, unlike the list overload.
                    if (vendor != null)
                    {
                        query.Where(() => licenseAlias.Vendor == vendor);
                    }

                    if (serverName != null)
                    {
                        query.Where(() => serverAlias.Description == serverName);
                    }
                    results = query.List();



                }
                catch (Exception ex)
                {
                    // Only fromTimeUTC goes into the log message, together with the feature and
                    // server names.
                    _logger.Info("Error GetLicenseQuantityForDate: " + featureName + " on server: " + serverName + " dates: " + fromTimeUTC.ToString(), ex);
                    results = null;
                }
            }


            if (results != null)
            foreach (var lq in results)
            {
                if (lq.ParentLicense.DateToUTC != null && lq.DateToUTC == null)
                {
                    lq.DateToUTC = lq.ParentLicense.DateToUTC;
                }
            }

            return results;
        }


        /// <summary>
        /// Returns the server's licenses that belong to a dup group and have no end date. There is
        /// no try/catch, so query errors reach the caller.
        /// </summary>
        public IList<License> GetActiveDupsPerServer(LicenseServer server)
        {
            IList<License> retVal = null;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (session.BeginTransaction())
                {
                    retVal = session.QueryOver<License>()
                        .Where(l => l.ParentServer == server)
                        .Where(l => l.DupGroup != null)
                        .AndRestrictionOn(l => l.DateToUTC).IsNull
                        .List();
                }
            }

            return retVal;

        }

        /// <summary>
        /// Opens its own session, passes it to the session-taking overload with false, and disposes
        /// of it before returning, so the returned licenses are used after their session has
        /// closed.
        /// </summary>
        public IList<License> GetActivePerServer(LicenseServer server)
        {
            IList<License> licenses = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                licenses = GetActivePerServer(server, session, false);
            }
            return licenses;
        }
    }
}
