/*
 * Runs the vendor-facing reads and writes on License rows, where "active" or "open" means
 * DateToUTC is null, and closes rows tied to a license that has become obsolete. Most methods
 * without an ISession parameter open a session for CustomerName, start a transaction and then call
 * a session-taking overload that uses the caller's session. GetVendors sums Quantity per vendor in
 * the database and then merges the rows in memory. The obsolete-license helpers only change
 * entities through the given session, so the caller must flush or commit.
 */
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NHibernate.Hql.Ast.ANTLR;
using NHibernate.Linq;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed partial class LicenseRepository : RepositoryBase<License, int?>
    {
        /// <summary>
        /// Records the license's current Quantity as a quantity record starting at fromTime. No end
        /// date is set here; SetObsoleteLicenseQuantities later fills in DateToUTC when the license
        /// is obsoleted.
        /// </summary>
        private void AddQuantity(ISession session, License license, DateTime fromTime)
        {
            ///Add quantity record for new license
            LicenseQuantity licenseQuantity = new LicenseQuantity { DateFromUTC = fromTime, ParentLicense = license, Quantity = license.Quantity };
            session.Save(licenseQuantity);
        }

        /// <summary>
        /// Returns one VendorTotals per vendor name, compared case-insensitively, holding the
        /// summed Quantity of open licenses. It returns null when nothing matches or the query
        /// fails.
        /// </summary>
        internal IList<VendorTotals> GetVendors(string serverName, string vendorName)
        {
            // Stays null unless at least one row comes back, so callers must handle null instead
            // of an empty list.
            IList<VendorTotals> vendors = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, true))
            using (session.BeginTransaction())
            {
                // These aliases are only used inside the lambda expressions so QueryOver can
                // resolve property paths. They are never dereferenced.
                License licenseAlias = null;
                LicenseServer licenseServerAlias = null;

                // Its property names tell the AliasToBean transformer which VendorTotalsDateTo
                // members to fill.
                VendorTotalsDateTo vendorTotalsDateToAlias = null;

                try
                {
                    // Groups by Vendor, also selects DateToUTC, and sums Quantity cast to Int32
                    // into TotalNumber.
                    var query = session.QueryOver(() => licenseAlias)
                      .JoinAlias(() => licenseAlias.ParentServer, () => licenseServerAlias)
                      .SelectList(sel => sel
                          .SelectGroup(() => licenseAlias.Vendor).WithAlias(() => vendorTotalsDateToAlias.VendorName)
                          .Select(() => licenseAlias.DateToUTC).WithAlias(() => vendorTotalsDateToAlias.DateToUTC)
                          .Select(Projections.Sum(Projections.Cast(NHibernateUtil.Int32, Projections.Property<License>(p => p.Quantity)))).WithAlias(() => vendorTotalsDateToAlias.TotalNumber));

                    query.TransformUsing(Transformers.AliasToBean<VendorTotalsDateTo>());
                    query.Where(() => licenseServerAlias.Enabled != 50);
                    // Only licenses with a null or zero PackageID are counted, so licenses that
                    // belong to a package are left out of the totals.
                    query.And(() => licenseAlias.PackageID == null || licenseAlias.PackageID == 0);

                    // A null or empty argument means no filter on that column. A non-empty
                    // serverName must match the server Description exactly.
                    if (serverName != null && !string.IsNullOrEmpty(serverName))
                    {
                        query.And(() => licenseServerAlias.Description == serverName);
                    }

                    if (vendorName != null && !string.IsNullOrEmpty(vendorName))
                    {
                        query.And(() => licenseAlias.Vendor == vendorName);
                    }

                    query.OrderBy(() => licenseAlias.Vendor);  //order by to fallow vendor name in dictionary key
                    
                    var vendorTotalsGroupedByVendorName = query.List<VendorTotalsDateTo>();
                    
                    if(vendorTotalsGroupedByVendorName != null && vendorTotalsGroupedByVendorName.Count > 0)
                    {
                        // The case-insensitive key merges rows such as "abc" and "ABC" into one
                        // entry, which keeps the casing of the first row seen.
                        Dictionary<string, VendorTotals> vendorTotals = new Dictionary<string, VendorTotals>(StringComparer.InvariantCultureIgnoreCase);
                
                        foreach (var vendor in vendorTotalsGroupedByVendorName)
                        {
                            // Later rows for a known vendor only count when they are open. A -99
                            // total is sticky: an open row of -99 sets the entry to -99, and
                            // nothing is added once the entry is -99. For example, open rows 5 and
                            // 3 plus a closed row of 7 give 8; adding an open row of -99 gives
                            // -99.
                            if(vendorTotals.ContainsKey(vendor.VendorName))
                            {
                                if (vendor.DateToUTC == null)
                                {
                                    if (vendor.TotalNumber == -99)
                                    {
                                        vendorTotals[vendor.VendorName].TotalNumber = -99;
                                    }
                                    else
                                    {
                                        if(vendorTotals[vendor.VendorName].TotalNumber != -99)
                                        {
                                            vendorTotals[vendor.VendorName].TotalNumber += vendor.TotalNumber;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The first row seeds the entry. A closed row seeds 0, so the
                                // vendor still appears in the result with zero, and an open row
                                // seeds its own total.
                                vendorTotals.Add(vendor.VendorName, new VendorTotals() { VendorName = vendor.VendorName, TotalNumber = vendor.DateToUTC != null ? 0 : vendor.TotalNumber});
                            }
                        }
                        // The dictionary values become the returned list.
                        vendors = vendorTotals.Values.ToList();
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so the method returns null.
                    _logger.Error("Failed to execute Total Licenses per Vendor query", ex);
                }
                return vendors;
            }
        }

        /// <summary>
        /// Gets the by vendor.
        /// </summary>
        /// <returns>IList&lt;License&gt;.</returns>
        public IList<License> GetByVendor(string vendor)
        {
            IList<License> licenses = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (session.BeginTransaction())
            {
                // Matches the vendor exactly and includes closed licenses.
                licenses = session.QueryOver<License>().Where(l => l.Vendor == vendor).List();
            }
            return licenses;
        }

        public License GetUnmanagedActiveLicenseByFeatureAndVendor(string vendor, string featureName)
        {
            License license = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (session.BeginTransaction())
            {
                // Opens its own session and transaction around the session-taking lookup.
                license = GetUnnmanagedActiveLicenseByFeatureAndVendor(session, vendor, featureName);
            }
            return license;
        }

        public License GetUnmanagedActiveLicenseByFeatureAndVendor(ISession session, string vendor, string featureName)
        {
            // Forwards unchanged to GetUnnmanagedActiveLicenseByFeatureAndVendor.
            return GetUnnmanagedActiveLicenseByFeatureAndVendor(session, vendor, featureName);
        }

        public License GetUnnmanagedActiveLicenseByFeatureAndVendor(ISession session, string vendor, string featureName)
        {
            // Finds the open Unmanaged license with this vendor and feature name. SingleOrDefault
            // returns null when none match and throws if more than one row matches.
            return session.QueryOver<License>().Where(l => l.Vendor == vendor)
                                                                       .And(l => l.Name == featureName)
                                                                       .And(l => l.LicenseType == LicenseTypes.Unmanaged)
                                                                       .AndRestrictionOn(l => l.DateToUTC).IsNull
                                                                       .SingleOrDefault();
        }
        
        public IList<License> GetActiveLicensesByVendor(ISession session, IList<string> vendors)
        {
            // Restricts Vendor to the given names and keeps only open licenses.
            return session.QueryOver<License>().Where(Restrictions.In(Projections.Property<License>(l => l.Vendor), vendors.ToArray()))
                                               .AndRestrictionOn(l => l.DateToUTC).IsNull
                                               .List();
        }


        /// <summary>
        /// Gets the active licenses of the vendor that are not JALDEREN licensed.
        /// </summary>
        /// <param name="vendor">The parent vendor name</param>
        public IList<License> GetActiveNotJALDERENLicensedPerVendor(string vendor)
        {
            IList<License> licenses = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (session.BeginTransaction())
            {
                // Opens its own session and transaction around the session-taking overload.
                licenses = GetActiveNotJALDERENLicensedPerVendor(session, vendor);
            }
            return licenses;
        }

        public UnmanagedLicenseWithoutUsagesQuery GetUnmanagedLicenseWithoutUsagesQuery(int userId, string workstation)
        {
            // Only builds the query object around QueryExecutor; nothing runs against the database
            // here.
            return new UnmanagedLicenseWithoutUsagesQuery(QueryExecutor, userId, workstation);
        }

        public IList<License> GetActiveNotJALDERENLicensedPerVendor(ISession session, string vendor)
        {
            // Only licences whose JALDERENLicensed value is 48 are returned, and only those still open
            // (no DateToUTC).
            return session.QueryOver<License>().Where(l => l.Vendor == vendor)
                                               .AndRestrictionOn(l => l.DateToUTC).IsNull
                                               .And(l => l.JALDERENLicensed == 48)
                                               .List();
        }
        
        public License GetMainTokenFeatureByServer(LicenseServer server)
        {
            License license = null;

            // Opens a session without starting a transaction.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Looks for the open license on this server with PackageID 0 and IsTokenBased '1'.
                // The result is null when none exists, and SingleOrDefault throws if several
                // match.
                license = session.QueryOver<License>().Where(l => l.ParentServer == server && l.PackageID == 0 && l.IsTokenBased == '1')
                                                                                            .AndRestrictionOn(l => l.DateToUTC).IsNull
                                                                                            .SingleOrDefault();
            }
            return license;
        }

        internal IList<License> GetActivePerServer(LicenseServer server, ISession session, bool fetchActiveProcurements = false)
        {
            // Every open license on the server, whatever its vendor.
            var query = session.QueryOver<License>().Where(l => l.ParentServer == server)
                                                    .AndRestrictionOn(l => l.DateToUTC).IsNull;

            //to optimize inventory time use fetch and join tables
            if (fetchActiveProcurements)
            {
                LicenseProcurement licenseProcurementAlias = null;

                //join active procurements

                query.Left.JoinAlias(l => l.Procurements, () => licenseProcurementAlias, p => p.DateToUTC == null);

                //set to be eager and load relevant entities immediately with the select query and not under cycle
                query.Fetch(item => item.Procurements).Eager();
            }

            // A joined query yields one row per procurement. DistinctRootEntity collapses these so
            // each License appears once.
            return query.TransformUsing(Transformers.DistinctRootEntity).List();
        }

        public async Task<Dictionary<string, List<string>>> GetActiveFeatureNamesPerServer(LicenseServer server)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            using (session.BeginTransaction())
            {
                // The await sits inside the using blocks, so the session stays open until the
                // query completes.
                return await GetActiveFeatureNamesPerServer(server, session);
            }
        }
        
        public async Task<Dictionary<string, List<string>>> GetActiveFeatureNamesPerServer(LicenseServer server, ISession session)
        {
            // Selects the names of open, non-token features on the given server, and only when the
            // server itself is open and its enabled value is 49. The server ID is bound as a
            // parameter, not concatenated into the SQL.
            var query = $"SELECT lf.name \n" +
                        $"FROM license_server ls \n" +
                        $"INNER JOIN license_feature lf ON ls.ID = lf.license_server_ID \n" +
                        $"WHERE (ls.enabled = 49) and (ls.date_to_utc IS NULL) and (lf.date_to_utc IS NULL) AND (lf.is_token_license IS NULL or lf.is_token_license = '0') and (ls.ID = :serverId)";

            // ListAsync returns an untyped list, so the foreach below casts each element to
            // string.
            var result = await session.CreateSQLQuery(query).SetParameter("serverId", server.ID).ListAsync();
            Dictionary<string, List<string>> licensePerServer = new Dictionary<string, List<string>>();
            // Every name goes under the single key server.Description, so the dictionary has one entry
            // when features exist and is empty otherwise.
            foreach (string name in result)
            {
                var serverName = server.Description;
                if (licensePerServer.ContainsKey(serverName))
                    licensePerServer[serverName].Add(name);
                else
                    licensePerServer[serverName] = new List<string>() { name };
            }
            return licensePerServer;
        }

        public async Task<List<string>> GetActiveFeatureNamesPerVendorWithTokenEnabled(string vendorName)
        {
            
            List<string> licensePerVendor = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            using (session.BeginTransaction())
            {
                 
                // Selects the names of open features of this vendor on servers whose Enabled and
                // IsTokenEnabled are both 49. No Distinct is applied, so a feature name present on
                // several servers appears once per license.
                licensePerVendor =  await (from feature in session.Query<License>()
                    where feature.DateToUTC == null && feature.Vendor == vendorName&& feature.ParentServer.Enabled == 49 && feature.ParentServer.IsTokenEnabled==49
                    select feature.Name ).ToListAsync();

               
            }
            return licensePerVendor;
        }
        
        /// <summary>
        /// sets date_to_utc field of obsolete license quantities with the obsolete license date to utc field
        /// </summary>
        /// <param name="license"></param>
        /// <param name="session"></param>
        internal void SetObsoleteLicenseQuantities(License license, ISession session)
        {
            // Precondition: license.DateToUTC must already be set, because Value throws
            // InvalidOperationException when it is null.
            var endTime = license.DateToUTC.Value;
            // Only this license's quantity records that are still open are closed.
            var node = session.QueryOver<LicenseQuantity>().Where(l => l.ParentLicense == license)
                                                           .And(l => l.DateToUTC == null).List();

            if (node != null)
            {
                foreach (LicenseQuantity q in node)
                {
                    q.DateToUTC = endTime; ///set until license was obsoleted
                    // The change is written when the caller's session flushes or commits.
                    session.Update(q);
                }   
            }
        }

        /// <summary>
        /// Ends every open usage row of the obsolete license and passes them to
        /// LicenseInUseRepository.CloseSessions within the same session.
        /// </summary>
        internal void CloseUnmanagedUsageWhenLicenseObsoletes(ISession session, int obsoleteLicenseId)
        {
            LicenseInUseHS licInuseAlias = null;
            var openUnmanagedUsages = session.QueryOver<LicenseInUseHS>(() => licInuseAlias)
                .Where(() => licInuseAlias.ParentLicense.ID == obsoleteLicenseId)
                .Where(() => licInuseAlias.EndTime == null).List();
            
            // DateTime.UtcNow is read once per row, so end times can differ slightly between rows.
            openUnmanagedUsages.ToList().ForEach(ses => { ses.EndTime = DateTime.UtcNow; });
            // The rows are passed as a set on the caller's session, so this work commits or rolls
            // back with the caller's transaction.
            new LicenseInUseRepository(CustomerName).CloseSessions(session, openUnmanagedUsages.ToHashSet());
            // Logs the number of rows found, which is zero when the license had no open usages.
            _logger.Debug($"closed {openUnmanagedUsages.Count} sessions of obsolete unmanaged license id:{obsoleteLicenseId}");
        }
    }
}
