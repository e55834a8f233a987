/*
 * Reads and writes license inventory rows through NHibernate for one customer database, whose name
 * the base repository keeps and this class reuses to open sessions and build helper repositories.
 * Write methods that take an ISession join the caller's transaction and commit nothing, while most
 * read methods open and dispose their own session per call. The not-in-use report is built in two
 * steps: BuildLicenseNotInUseQuery writes raw SQL with named placeholders, then
 * UpdateLicenseNotInUseQuery binds values, result columns and paging on the same request fields.
 * Many reads catch exceptions, log them and return an empty list, null or -1 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Exceptions;
using NHibernate.Linq;
using NHibernate.Transform;
using NHibernate.Type;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared.LicenseServerPlugin;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed partial class LicenseRepository : RepositoryBase<License, int?>
    {
        /// <summary>
        /// The lambda gives the base class each License's ID, matching the int? key type.
        /// </summary>
        public LicenseRepository(string custName) : base(custName, item => item.ID)
        {
        }

        /// <summary>
        /// Saves a license and its dependent rows in the caller's session without committing, so
        /// the caller owns the transaction and any rollback.
        /// </summary>
        public void Add(License license, bool addQuantity, ISession session)
        {
			// Only a vendor string longer than 1000 characters is cut: a 1200-character value
			// keeps its first 1000, while null or shorter values pass unchanged.
			if (license.VendorString != null && license.VendorString.Length > 1000)
			{
				license.VendorString = license.VendorString.Substring(0, 1000);
			}
			FeatureDescriptionRepository featureDescriptionRepository = new FeatureDescriptionRepository(CustomerName);
            // The feature description is resolved before the save, so the saved license already
            // references it through DescriptionObj.
            FeatureDescription featureDescription = featureDescriptionRepository.GetOrCreateFeatureDescription(license, null);

            VendorsRepository vendorsRepository = new VendorsRepository(CustomerName);
            // The vendor check runs in the same session as the save, so it takes part in the
            // caller's transaction.
            vendorsRepository.VerifyVendorExistence(license.Vendor, session);

            license.DescriptionObj = featureDescription;
            // The license is saved before its quantity and procurements, so it is already in the
            // session when the dependent rows are saved.
            session.Save(license);


            #region In case of new license create quanity
            if (addQuantity){
                // The first quantity record starts at the license's own DateFromUTC.
                AddQuantity(session, license, license.DateFromUTC);
            }
            #endregion

            /*In case of new license propagate procurements*/
            if (license.Procurements != null){
                // Each procurement is saved explicitly here, and nothing happens when Procurements
                // is null.
                foreach (LicenseProcurement procurement in license.Procurements){
                    session.Save(procurement);
                }
            }
        }

        /// <summary>
        /// Maps feature name to vendor for the server's open licenses (DateToUTC null). Grouping by
        /// name and vendor yields distinct pairs. When one feature name appears under several
        /// vendors, the first pair read wins and the rest are only logged. The query has no
        /// ordering, so the row order the database returns decides which vendor is kept.
        /// </summary>
        internal Dictionary<string, string> GetFeatureVendorMapping(LicenseServer configServer)
        {
            var result = new Dictionary<string, string>();
            try
            {
                using (ISession dbSession = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (var transaction = dbSession.BeginTransaction())
                    {
                        var results = dbSession.Query<License>().Where(l => l.ParentServer == configServer && l.DateToUTC == null)
                            .GroupBy(l => new { l.Name, l.Vendor } )
                            .Select(g => g.Key);

                        foreach (var grp in results)
                        {
                            if (!result.ContainsKey(grp.Name))
                            {
                                result.Add(grp.Name, grp.Vendor);
                            }
                            else
                            {
                                var existingVendor = result[grp.Name];
                                _logger.InfoFormat("FeatureVendorMapping already contains key " + grp.Name + " with vendor:" + existingVendor + ".(new vendor not added is:" + grp.Vendor + ") ");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The dictionary is declared outside the try, so a failure partway through the
                // loop returns the pairs gathered up to that point rather than an empty map.
                _logger.Error(String.Format("Could not load feature-vendor mapping for license server:{0} ", configServer.Description), ex);
            }
            
            return result;
        }

        /// <summary>
        /// Saves only in the caller's session; the row is written when that session flushes or its
        /// transaction commits.
        /// </summary>
        public void AddQuantity(ISession session, LicenseQuantity licenseQuantity)
        {
            session.Save(licenseQuantity);
        }

        /// <summary>
        /// Runs inside a lock on locker, so Update calls that share that lock object run one at a
        /// time. If Update throws before Commit, disposing the uncommitted transaction rolls it
        /// back.
        /// </summary>
        public void Update(License license)
        {
            lock (locker)
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName, false))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        Update(license, session);
                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Attaches the license to the caller's session for update. NHibernate throws if that
        /// session already holds another instance with the same ID.
        /// </summary>
        public void Update(License license, ISession session)
        {
            session.Update(license);
        }

        /// <summary>
        /// Deletes in its own session and transaction. Unlike Update, it takes no lock.
        /// </summary>
        public void Remove(License license)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Delete(license);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Loads the license and its procurements in one eager query using the caller's session.
        /// SingleOrDefault yields null when no license has that ID.
        /// </summary>
        public License GetByIdWithProcurements(ISession dbSession, int licenseID)
        {
            return dbSession.QueryOver<License>().Where(l => l.ID == licenseID).Fetch(l => l.Procurements).Eager.SingleOrDefault();
        }

        /// <summary>
        /// Returns null when no row exists. Procurements are initialised inside the session,
        /// because lazy loading is no longer possible after the session closes.
        /// </summary>
        public License GetById(int licenseID, bool initProcurements = false)
        {
            License result = null;
            using (ISession dbSession = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (var transaction = dbSession.BeginTransaction())
                {
                    result = dbSession.Get<License>(licenseID);

                    if (initProcurements && result != null)
                    {
                        NHibernate.NHibernateUtil.Initialize(result.Procurements);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Counts the list after suppression and de-duplication, so the result always equals
        /// GetVendorNames().Count.
        /// </summary>
        public int GetVendorCount()
        {
            var distVendors = GetVendorNames();

            return distVendors.Count;
        }

        public IList<string> GetVendorNames()
        {
            IList<string> vendorNames = new List<string>();
            using (ISession dbSession = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (var transaction = dbSession.BeginTransaction())
                {
                    try
                    {
                        // Projects distinct vendor names from the filtered query. If it throws,
                        // the error is logged and the empty list still goes through the steps
                        // below.
                        vendorNames = GetVendorsQuery(dbSession).Select(Projections.Distinct(Projections.Property<License>(x => x.Vendor))).List<string>();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Exception counting vendor for licensing", ex);
                    }
                }
            }
            // Runs after the session is closed. The de-duplication and sort that follow apply to
            // whatever list this call leaves.
            VendorsHelper.SuppressVendorsForAudit(CustomerName, vendorNames);
            vendorNames = vendorNames.Distinct().ToList();

            // OrderBy on strings uses the default comparer, which is culture-sensitive.
            vendorNames = vendorNames.OrderBy(v => v).ToList();

            return vendorNames;
        }

        /// <summary>
        /// The null locals license and licServer only serve as alias placeholders inside the
        /// QueryOver expressions. The query keeps open licenses on enabled servers whose LmType is
        /// not the unmanaged type.
        /// </summary>
        private IQueryOver<License, License> GetVendorsQuery( ISession session)
        {
            License license = null;
            LicenseServer licServer = null;
            IQueryOver<License, License> query = session.QueryOver<License>(() => license);
                query.Where(() => license.DateToUTC == null)
                    .JoinAlias(() => license.ParentServer, () => licServer)
                    .Where(() => licServer.Enabled == (char)SwitchState.ON)
                    .Where(() => licServer.LmType != global::SeltaNo.Shared.LicenseServerPlugin.LMPluginsManager.LicenseServerTypeUnmanaged.Type);
            return query;
        }

        /// <summary>
        /// Returns -1 when the query fails or yields null, so -1 means the count could not be read
        /// while 0 is a real empty result.
        /// </summary>
        public long GetTotalLicenseNotInUse(LicenseNotInUseRequest request, List<int> deniedServersIds)
        {
            long licenseCounter = -1L;

            try
            {
                // The count variant has no ORDER BY, and UpdateLicenseNotInUseQuery gives it no
                // scalar mapping or paging.
                string query = BuildLicenseNotInUseQuery(request, true, deniedServersIds);
                using (var session = SessionProducer.Instance.OpenSession(CustomerName, false))
                {
                    ISQLQuery sqlQuery = session.CreateSQLQuery(query);
                    UpdateLicenseNotInUseQuery(sqlQuery, request, true, deniedServersIds);
                    var result = sqlQuery.UniqueResult();
                    if (result != null)
                    {
                        licenseCounter = Convert.ToInt64(result);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error retrieving licenses not in use data", ex);
            }

            return licenseCounter;
        }

        /// <summary>
        /// Returns null, not an empty list, when the query fails.
        /// </summary>
        public IList<LicenseNotInUseResponse> GetLicenseNotInUse(LicenseNotInUseRequest request, List<int> deniedServersIds)
        {
            IList<LicenseNotInUseResponse> response = null;

            try
            {
                string query = BuildLicenseNotInUseQuery(request, false, deniedServersIds);
                using (var session = SessionProducer.Instance.OpenSession(CustomerName, false))
                {
                    ISQLQuery sqlQuery = session.CreateSQLQuery(query);

                    UpdateLicenseNotInUseQuery(sqlQuery, request, false, deniedServersIds);
                    // AliasToBeanResultTransformer fills LicenseNotInUseResponse properties by
                    // matching them to the SQL column aliases.
                    response = sqlQuery.List<LicenseNotInUseResponse>();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error retrieving licenses not in use data", ex);
            }

            return response;
        }

        /// <summary>
        /// A license counts as not in use when it is open (DATE_TO_UTC NULL) on an enabled server
        /// and no usage-history row overlaps the window. The LEFT JOIN with LICENSE_ID IS NULL
        /// keeps only licenses without such a row. Example for a window of 10:00–12:00: usage from
        /// 09:00 to 10:30 overlaps (09:00 ≤ 12:00 and 10:30 ≥ 10:00), so that license is left out;
        /// usage from 08:00 to 09:00 does not overlap.
        /// </summary>
        private string BuildLicenseNotInUseQuery(LicenseNotInUseRequest request, bool isCountSQL, List<int> deniedServersIds)
        {
            StringBuilder query = new StringBuilder("SELECT ");

            if (isCountSQL)
            {
                query.Append("COUNT(li.ID) ");
            }
            else
            {
                query.Append("li.VENDOR As VendorName, li.NAME As FeatureName, li.QUANTITY As Total, li.VERSION as Version, ls.DESCRIPTION As ServerName, li.LICENSE_TYPE as LicenseType,  li.ADDITIONAL_KEY as AdditionalKey ");
            }
            
            // Only table-name constants are concatenated into the text. Every request value
            // reaches the SQL through a named parameter bound later.
            query.Append(" FROM " + Tables.JALDEREN_LICENSE_INVENTORY + @" li
								Inner Join " + Tables.JALDEREN_LICENSE_SERVERS + @" ls On ls.ID = li.LICENSE_SERVER_ID
                                Left Join (
                                    Select distinct ulh.LICENSE_ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                                    @" ulh
                                    where (ulh.START_TIME_UTC <= :end_time AND (ulh.END_TIME_UTC >= :start_time OR 
                                            (ulh.END_TIME_UTC IS NULL AND (ulh.END_TIME_CANDIDATE IS NULL OR ulh.END_TIME_CANDIDATE >= :start_time))))
                                        ) lii on li.ID = lii.LICENSE_ID
								Where ls.ENABLED = '1' 
                                And li.DATE_TO_UTC IS NULL
                                And lii.LICENSE_ID IS NULL");

            // Each optional filter appended here must be matched by a bound parameter under the
            // same condition in UpdateLicenseNotInUseQuery, or the query fails for lack of a
            // value.
            if (!string.IsNullOrEmpty(request.Vendor))
            {
                query.Append(" And li.VENDOR = :vendor");
            }

            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                query.Append(" And ls.ID NOT IN (:servers) ");
            }

            if (!string.IsNullOrEmpty(request.ServerName))
            {
                query.Append(" And ls.DESCRIPTION = :server_name");
            }

            if (request.LicenseTypes != null && request.LicenseTypes.Count > 0)
            {
                query.Append(" And li.LICENSE_TYPE in (:license_types)");
            }

            if (request.AdditionalKey != null && request.AdditionalKey.Count > 0)
            {
                query.Append(" And li.ADDITIONAL_KEY in (:add_keys)");
            }

            // Sorting applies only to the list query. The direction is appended after every key:
            // keys "vendor" and "name" with "asc" give "order by VendorName asc , FeatureName asc
            // ". A direction other than "asc", in any case, gives desc. A blank direction adds no
            // keyword.
            if (!isCountSQL && request.Paging.Sort != null && request.Paging.Sort.Count > 0)
            {
                query.Append(" order by ");
                bool isFirst = true;
                foreach (string eachSort in request.Paging.Sort)
                {
                    string columnName = AnalyzeSortGetLicenseNotInUse(eachSort.Trim());
                    if (isFirst)
                    {
                        query.Append(columnName.Trim());
                        isFirst = false;
                    }
                    else
                    {
                        query.Append(", " + columnName.Trim());
                    }

                    if (request.Paging.Direction.Trim() != "")
                    {
                        if (request.Paging.Direction.Trim().ToLower() == "asc")
                        {
                            query.Append(" asc ");
                        }
                        else
                        {
                            query.Append(" desc ");
                        }
                    }
                }
            }

            return query.ToString();
        }

        /// <summary>
        /// Maps the request's sort keys to the SELECT aliases of the list query, so only these
        /// fixed alias names, never the request's own text, are appended to the ORDER BY.
        /// </summary>
        private string AnalyzeSortGetLicenseNotInUse(string sort)
        {
            string sortoptions = "";
            switch (sort)
            {
                case "server":
                    sortoptions = "ServerName";
                    break;
                case "vendor":
                    sortoptions = "VendorName";
                    break;
                case "name":
                    sortoptions = "FeatureName";
                    break;
                case "version":
                    sortoptions = "Version";
                    break;
                case "quantity":
                    sortoptions = "Total";
                    break;
                case "license_type":
                    sortoptions = "LicenseType";
                    break;
                case "additional_key":
                    sortoptions = "AdditionalKey";
                    break;
            }

            return sortoptions;
        }

        /// <summary>
        /// Binds every placeholder that BuildLicenseNotInUseQuery wrote, testing the same request
        /// fields. start_time and end_time are always bound because the usage subquery always uses
        /// them.
        /// </summary>
        private void UpdateLicenseNotInUseQuery(ISQLQuery query, LicenseNotInUseRequest request, bool isCountSQL, List<int> deniedServersIds)
        {
            DateTime startTimeUTC = DateTime.MinValue;
            DateTime endTimeUTC = DateTime.Now;
            if (!request.StartTimeUTC.Equals(null))
            {
                startTimeUTC = request.StartTimeUTC;
            }
            // A request whose end is default(DateTime) falls back to the current time set above.
            if (request.EndTimeUTC != default(DateTime))
            {
                endTimeUTC = request.EndTimeUTC;
            }
            query.SetDateTime("start_time", startTimeUTC);
            query.SetDateTime("end_time", endTimeUTC);

            if (!string.IsNullOrEmpty(request.Vendor))
            {
                query.SetString("vendor", request.Vendor);
            }

            if (!string.IsNullOrEmpty(request.ServerName))
            {
                query.SetString("server_name", request.ServerName);
            }

            if (request.LicenseTypes != null && request.LicenseTypes.Count > 0)
            {
                // Each license type is bound as its ToString() text against LICENSE_TYPE.
                query.SetParameterList("license_types", request.LicenseTypes.Select(l => l.ToString()));
            }

            if (request.AdditionalKey != null && request.AdditionalKey.Count > 0)
            {
                query.SetParameterList("add_keys", request.AdditionalKey);
            }

            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                query.SetParameterList("servers", deniedServersIds);
            }

            // The list query declares its scalar columns, all read as strings (Total included), so
            // the transformer receives exactly these seven aliases.
            if (!isCountSQL)
            {
                query.AddScalar("FeatureName", NHibernateUtil.String);
                query.AddScalar("Total", NHibernateUtil.String);
                query.AddScalar("Version", NHibernateUtil.String);
                query.AddScalar("VendorName", NHibernateUtil.String);
                query.AddScalar("ServerName", NHibernateUtil.String);
                query.AddScalar("LicenseType", NHibernateUtil.String);
                query.AddScalar("AdditionalKey", NHibernateUtil.String);

                // Paging applies only when both values are set. StartRecord 20 with NumOfRecord 10
                // returns the 21st to 30th rows of the sorted result.
                if (request.Paging.StartRecord != -1 && request.Paging.NumOfRecord != -1)
                {
                    query.SetFirstResult(request.Paging.StartRecord);
                    query.SetMaxResults(request.Paging.NumOfRecord);
                }

                query.SetResultTransformer(new AliasToBeanResultTransformer(typeof(LicenseNotInUseResponse)));
            }
        }

        /// <summary>
        /// Finds the most recently closed license (DateToUTC not null) on the server with the given
        /// feature and vendor. A null version or key requires that column to be NULL rather than
        /// skipping the filter. Returns null when nothing matches.
        /// </summary>
        public License GetLatestByServerPortVendorName(LicenseServer server, string vendorName, string featureName, string version, string key)
        {
            _logger.Info(String.Format("Server: {0}   Vendor: {1}   Feature: {2}   Version: {3}   key: {4}", server.Description,vendorName,featureName,version,key));
            License result = null;
            using (ISession dbSession = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
				IQueryOver<License, License> query = dbSession.QueryOver<License>().Where(l => l.Name == featureName).And(l => l.Vendor == vendorName)
																				  .And(l => l.ParentServer == server)
                                                                                  .AndRestrictionOn(l => l.DateToUTC).IsNotNull();

                // IsNull is a property that adds the restriction. C# does not allow a bare
                // property access as a statement, hence the discard assignment.
                if (version != null)
                    query.And(l => l.Version == version);
                else
                    _ = query.AndRestrictionOn(l => l.Version).IsNull;

                if (key != null)
                    query.And(l => l.AdditionalKey == key);
                else
                    _ = query.AndRestrictionOn(l => l.AdditionalKey).IsNull;

                // Sorting by DateToUTC descending and taking one row leaves only the latest
                // closing. The Count == 1 check then turns an empty result into null.
                query.OrderBy(l => l.DateToUTC).Desc.Take(1);

                var list = query.List();

                if (list != null && list.Count == 1)
                {
                    result = list[0];
                }
            }
            return result;
        }

        /// <summary>
        /// Loads the server's open quantities (DateToUTC null) through the license and server
        /// joins, using the caller's session. Returns null on failure.
        /// </summary>
        public IList<LicenseQuantity> GetOpenLicenseQuantitiesByServer(ISession dbSession, LicenseServer server)
        {
            IList<LicenseQuantity> result = null;

            LicenseQuantity quantityAlias = null;
            License licenseAlias = null;
            LicenseServer serverAlias = null;

            try
            {
                result = dbSession.QueryOver<LicenseQuantity>(() => quantityAlias)
                            .JoinAlias(() => quantityAlias.ParentLicense, () => licenseAlias)
                            .JoinAlias(() => licenseAlias.ParentServer, () => serverAlias)
                           .Where(s => serverAlias.ID == server.ID)
                           .Where(() => quantityAlias.DateToUTC == null)
                            .List();
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Error GetOpenLicenseQuantitiesByServer. server:{0} ", server.Description), ex);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Returns the server's quantities that overlap the window: each starts on or before
        /// toTimeUTC and is either open or ends on or after fromTimeUTC. For a window from day 5 to
        /// day 10, a quantity from day 1 to day 6 is kept, while one that ended on day 4 is not.
        /// </summary>
        public IList<LicenseQuantity> GetLicenseQuantitiesByServer(LicenseServer server, DateTime fromTimeUTC, DateTime toTimeUTC)
        {
            IList<LicenseQuantity> result = null;

            LicenseQuantity quantityAlias = null;
            License licenseAlias = null;
            LicenseServer serverAlias = null;

            using (ISession dbSession = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                try
                {
                    result = dbSession.QueryOver<LicenseQuantity>(() => quantityAlias)
                        .JoinAlias(() => quantityAlias.ParentLicense, () => licenseAlias)
                        .JoinAlias(() => licenseAlias.ParentServer, () => serverAlias)
                        .Where(s => serverAlias.ID == server.ID)
                        .Where(() => quantityAlias.DateFromUTC <= toTimeUTC &&
                                     (quantityAlias.DateToUTC == null || quantityAlias.DateToUTC >= fromTimeUTC))
                        .List();

                    foreach (LicenseQuantity q in result)
                    {
                        // A quantity still open under a closed license takes the license's end
                        // date. The change is made on the loaded objects only; no flush or commit
                        // follows in this method.
                        if (q.ParentLicense.DateToUTC != null && q.DateToUTC == null)
                        {
                            q.DateToUTC = q.ParentLicense.DateToUTC;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(String.Format("Error GetLicenseQuantitiesByServer. server:{0}, fromDate:{1}, toDate:{2} ", server.Description, fromTimeUTC.ToString("G"), toTimeUTC.ToString("G")), ex);
                    result = null;
                }
            }
            return result;
        }
    }
}
