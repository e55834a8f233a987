/*
 * Reads and writes LicenseProcurement records through NHibernate. Each procurement is joined to
 * its parent License, and usually to that license's server. Every method opens its own session
 * from the customer name given to the constructor, except Add(ISession, ...) and
 * SetObsoleteProcurements, which work inside a session and transaction the caller owns. A
 * procurement counts as obsolete once its DateToUTC is set; SetObsoleteProcurements stamps that
 * date, and the query methods filter on it. GetByFilter and GetTotalByFilter build their criteria
 * with the same BuildLicenseProcurementQuery, so a page and its total count are taken from the
 * same row set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using BravaTia.LicenseManager;
using BravaTia.Server.DAL.Domain;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Shared.Public.Enums;
using BravaTia.Server.VO;
using log4net;
using SeltaNo.Shared;
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Holds no state besides the customer name, so an instance can serve any number of calls;
    /// every query is rebuilt from its arguments on each call.
    /// </summary>
    public class LicenseProcurementRepository 
    {

        /// <summary>
        /// One logger shared by every instance; it records query failures and timings.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LicenseProcurementRepository));
        /// <summary>
        /// Passed to every OpenSession call this class makes, so all reads and writes of an
        /// instance go through sessions requested for the same customer.
        /// </summary>
        private string _customerName;

        public LicenseProcurementRepository(string custName)
        {
            _customerName = custName;
        }


        /// <summary>
        /// Opens a session and a transaction, delegates to the session overload, and commits. An
        /// exception thrown before Commit leaves the transaction uncommitted when the using blocks
        /// dispose it.
        /// </summary>
        public void Add(LicenseProcurement licProcurement)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName, false))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // The truncation rules live in the overload, so both entry points store the
                    // same trimmed values.
                    Add(session, licProcurement);

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Saves inside the caller's session without committing, so the row is written only when
        /// the caller's transaction commits. The passed object is changed in place: VendorInfo or
        /// Notice longer than 1000 characters is cut to its first 1000 (a 1500-character Notice
        /// keeps characters 0 to 999). Null values pass through untouched because of the null
        /// checks.
        /// </summary>
        public void Add(ISession session, LicenseProcurement licProcurement)
        {
            if (licProcurement.VendorInfo != null && licProcurement.VendorInfo.Length > 1000)
            {
                licProcurement.VendorInfo = licProcurement.VendorInfo.Substring(0, 1000);
            }

            if (licProcurement.Notice != null && licProcurement.Notice.Length > 1000)
            {
                licProcurement.Notice = licProcurement.Notice.Substring(0, 1000);
            }

            // Save attaches the entity to this session; the row is inserted according to the
            // session's flush and transaction handling, not necessarily at this call.
            session.Save(licProcurement);
        }

        /// <summary>
        /// Writes the given entity's current state in a fresh session and transaction. No
        /// truncation is done here, unlike Add, so over-long VendorInfo or Notice values reach the
        /// database as they are.
        /// </summary>
        public void Update(LicenseProcurement licProcurement)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName, false))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    session.Update(licProcurement);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Deletes the given procurement in its own session and transaction and commits at once.
        /// </summary>
        public void Remove(LicenseProcurement licProcurement)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName, false))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    session.Delete(licProcurement);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Loads one procurement by primary key. NHibernate's Get returns null when no row has that
        /// id. The entity is returned after its session has been disposed.
        /// </summary>
        public LicenseProcurement GetById(int licProcurement)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName, false))
            {
                return session.Get<LicenseProcurement>(licProcurement);
            }
        }

        /// <summary>
        /// Finds the most recent ended procurement whose fields match every argument exactly. A
        /// null argument means the column must be NULL, not "any value": passing version null
        /// matches only licenses whose Version is NULL. parentLicense must not be null, because its
        /// Name is read for the log line before any query runs. hostIDs and assetInfo are not
        /// logged.
        /// </summary>
        public LicenseProcurement GetLatest(DateTime? expirationDate, DateTime? issuingDate, LicenseTypes licenseType, License parentLicense, int quantity, string version, string hostIDs, string assetInfo)
        {
            _logger.Info($"Expiration date: {(!expirationDate.HasValue ? "": expirationDate.Value.ToString("G"))}   Issuing date: {(!issuingDate.HasValue ? "" : issuingDate.Value.ToString("G"))}   License type: {licenseType.ToString()}   Parent license: {parentLicense.Name}   quantity: {quantity}   version: {version}");

            LicenseProcurement license = null;

            using (ISession session = SessionProducer.Instance.OpenSession(_customerName, false))
            {
                LicenseProcurement licenseProcAlias = null;
                License licenseAlias = null;

                // The join alias lets the later conditions filter on License columns (Version,
                // LicenseType, HostIDs) while selecting LicenseProcurement rows.
                var qo = session.QueryOver<LicenseProcurement>(() => licenseProcAlias)
                            .JoinAlias(() => licenseProcAlias.ParentLicense, () => licenseAlias);

                qo.Where(() => licenseProcAlias.ParentLicense == parentLicense);
                qo.And(l => l.Quantity == quantity);

                // Only procurements that already have an end date are considered, which limits the
                // result to closed records and gives the DateToUTC ordering below a value to sort
                // on.
                qo.AndRestrictionOn(() => licenseProcAlias.DateToUTC)
                        .IsNotNull();

                if(expirationDate.HasValue)
                {
                    qo.And(() => licenseProcAlias.ExpirationDate == expirationDate);
                }
                else
                {
                    // Reading the IsNull property is what adds the IS NULL condition; the discard
                    // only drops the returned builder. Deleting the line would remove the
                    // condition and let any expiration date match.
                    _ = qo.AndRestrictionOn(() => licenseProcAlias.ExpirationDate)
                        .IsNull;
                }

                if (issuingDate.HasValue)
                {
                    qo.And(() => licenseProcAlias.Issued == issuingDate);
                }
                else
                {
                    _ = qo.AndRestrictionOn(() => licenseProcAlias.Issued)
                        .IsNull;
                }

                // The same null-means-IS NULL pattern repeats for version, hostIDs and assetInfo,
                // so each optional argument always constrains its column one way or the other.
                if(version != null)
                {
                    qo.And(() => licenseAlias.Version == version);
                }
                else
                {
                    _ = qo.AndRestrictionOn(() => licenseAlias.Version)
                        .IsNull;
                }

                qo.And(() => licenseAlias.LicenseType == licenseType);

                if (hostIDs != null)
                {
                    qo.And(() => licenseAlias.HostIDs == hostIDs);
                }
                else
                {
                    _ = qo.AndRestrictionOn(() => licenseAlias.HostIDs)
                        .IsNull;
                }

                if (assetInfo != null)
                {
                    qo.And(() => licenseProcAlias.AssetInfo == assetInfo);
                }
                else
                {
                    _ = qo.AndRestrictionOn(() => licenseProcAlias.AssetInfo)
                        .IsNull;
                }

                // Newest DateToUTC first, limited to one row. Among several matching ended
                // procurements, the one that ended last is returned.
                qo.OrderBy(l => l.DateToUTC).Desc.Take(1);

                IList<LicenseProcurement> licenseList = qo.List<LicenseProcurement>();
                // An empty result leaves license null, so callers get null when nothing matches.
                if (licenseList != null && licenseList.Count == 1)
                {
                    license = licenseList[0];
                }

                return license;
            }
        }

        /// <summary>
        /// Returns one page of procurements for the request, or all matches when no paging is asked
        /// for. deniedServersIds removes rows of those servers. Any exception while running the
        /// query is logged and the method returns null, not an empty list.
        /// </summary>
        internal IList<LicenseProcurement> GetByFilter(LicensesProcurementRequest request, List<int> deniedServersIds)
        {
            IList<LicenseProcurement> licences = null;
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (session.BeginTransaction())
                {
                    var qo = BuildLicenseProcurementQuery(request, session, deniedServersIds);

                    try
                    {

                        // request.BaseInfo is dereferenced without a null check here, so
                        // GetByFilter needs BaseInfo set, although the query builder itself
                        // tolerates a null BaseInfo.
                        PagingData pagingData = request.BaseInfo.PagingData;

                        // Sorting is applied only together with paging. A request without paging
                        // gets its rows in whatever order the database returns them.
                        if (pagingData != null && pagingData.HasPaging)
                        {
                            // Order must be set before Skip/Take so that the same page boundaries
                            // are reproducible between calls.
                            Sort(qo, pagingData);
                            qo.Skip(pagingData.StartRecord).
                            Take(pagingData.NumOfRecord);
                        }

                        var start = DateTime.Now;
                        _logger.Debug($"Start GetByFilter Query ");
                        // Only this List call is timed; building the query happens before start is
                        // taken.
                        licences = qo.List();
                        _logger.Debug($"End GetByFilter Query. Duration: {DateTime.Now.Subtract(start).ToString()}");
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Failed to get license procurements by filter ", e);
                    }
                }
            }

            return licences;
        }


        /// <summary>
        /// Builds the shared criteria for GetByFilter and GetTotalByFilter. It joins procurement,
        /// license and server and keeps rows whose server Enabled value equals 49. Then it adds
        /// optional conditions for obsolescence, denied servers, expiry cutoff, and either the
        /// top-level filters or the per-feature groups.
        /// </summary>
        private IQueryOver<LicenseProcurement, LicenseProcurement> BuildLicenseProcurementQuery(LicensesProcurementRequest request,
            ISession session, List<int> deniedServersIds)
        {
            LicenseProcurement licenseProcAlias = null;
            License licenseAlias = null;
            LicenseServer licSrv = null;
            FeatureDescription featureDescriptionAlias = null;

            var qo = session.QueryOver<LicenseProcurement>(() => licenseProcAlias)
                                              .JoinAlias(() => licenseProcAlias.ParentLicense, () => licenseAlias)
                                              .JoinAlias(() => licenseAlias.ParentServer, () => licSrv);

            // The FeatureDescription join is added only when the sort list names product_name or
            // ProductName, because Sort orders by featureDescriptionAlias.Description. Sort refers
            // to that alias by variable name, so the two alias names must stay identical. Since
            // JoinAlias defaults to an inner join, this join also drops licenses that have no
            // description object.
            if (request.BaseInfo?.PagingData?.Sort?.Exists(s => s == "product_name" || s == "ProductName") == true)
            {
                qo.JoinAlias(() => licenseAlias.DescriptionObj, () => featureDescriptionAlias);
            }

            qo.Where(() => licSrv.Enabled == 49);

            if (!request.IncludeObsolete)
            {
                // Unless obsolete rows are requested, this keeps a procurement when its expiration
                // date is missing or is today or later (local date), and when its DateToUTC is
                // missing or later than the current UTC time.
                qo.Where(() => (licenseProcAlias.ExpirationDate == null
                                || licenseProcAlias.ExpirationDate >= DateTime.Today)
                               && (licenseProcAlias.DateToUTC == null
                                   || licenseProcAlias.DateToUTC != null
                                   && licenseProcAlias.DateToUTC > DateTime.UtcNow));
            }

            // The exclusion is skipped for a null or empty list, which also avoids an empty IN
            // clause.
            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                qo.Where(Restrictions.Not(Restrictions.On(() => licSrv.ID).IsIn(deniedServersIds)));
            }

            // DateTime.MinValue is treated like no value. Rows with a null ExpirationDate fail the
            // SQL comparison, so they drop out whenever this cutoff applies.
            if (request.ExpiresBeforeUTC.HasValue && request.ExpiresBeforeUTC.Value != DateTime.MinValue)
            {
                qo.Where(lp => licenseProcAlias.ExpirationDate < request.ExpiresBeforeUTC);
            }


            // The top-level server, vendor, asset and license-type filters apply only when no
            // feature list is given. With features present, each feature carries its own server,
            // vendor and type, and these request fields are ignored.
            if (request.Features.IsNullOrEmpty() && !string.IsNullOrEmpty(request.ServerName))
            {
                qo.Where(() => licSrv.Description == request.ServerName);
            }
            if (request.Features.IsNullOrEmpty() && !string.IsNullOrEmpty(request.VendorName))
            {
                qo.Where(() => licenseAlias.Vendor == request.VendorName);
            }

            if (request.Features.IsNullOrEmpty() && !string.IsNullOrEmpty(request.AssetInfo))
            {
                qo.Where(() => licenseProcAlias.AssetInfo == request.AssetInfo);
            }

            if (request.Features.IsNullOrEmpty() && request.LicenseTypes != null && request.LicenseTypes.Count > 0)
            {
                qo.Where(Restrictions.On(() => licenseAlias.LicenseType).IsIn(request.LicenseTypes));
            }

            // Each feature becomes one AND group and the groups are joined with OR. A row matches
            // if it satisfies all the conditions of at least one feature; for example, two
            // features A and B give (name LIKE A AND ...) OR (name LIKE B AND ...).
            if (request.Features != null && request.Features.Count > 0)
            {
                Disjunction listFeature = new Disjunction();

                for (int index = 0; index < request.Features.Count; index++)
                {
                    Conjunction subListFeatures = new Conjunction();

                    // IsLike is used with the value as given, so the feature text acts as a SQL
                    // LIKE pattern, and any % or _ it contains work as wildcards.
                    subListFeatures.Add((Restrictions.On(() => licenseAlias.Name).IsLike(request.Features[index].Feature)));
                    // Version handling has three cases. "AllVersions" adds no version condition. A
                    // blank or whitespace version matches licenses whose Version is NULL or empty.
                    // Any other text is a LIKE pattern on Version.
                    if (request.Features[index].Version != "AllVersions" )
                    {
                        if (!string.IsNullOrWhiteSpace(request.Features[index].Version))
                        {
                            subListFeatures.Add(Restrictions.On(() => licenseAlias.Version).IsLike(request.Features[index].Version));
                        }
                        else
                        {
                            subListFeatures.Add(() => licenseAlias.Version == null || licenseAlias.Version == string.Empty);
                        }
                    }

                    // Optional per-feature fields add a condition only when they have
                    // non-whitespace content; an empty value means that field is not constrained
                    // for this feature.
                    if (!string.IsNullOrWhiteSpace(request.Features[index].Server))
                    {
                        subListFeatures.Add(() => licSrv.Description == request.Features[index].Server);
                    }
                    if (!string.IsNullOrWhiteSpace(request.Features[index].Vendor))
                    {
                        subListFeatures.Add(() => licenseAlias.Vendor == request.Features[index].Vendor);
                    }

                    if (request.Features[index].LicenseType.HasValue)
                    {
                        subListFeatures.Add(() => licenseAlias.LicenseType == request.Features[index].LicenseType);
                    }
                    if (!string.IsNullOrWhiteSpace(request.Features[index].AdditionalKey))
                    {
                        subListFeatures.Add(() => licenseAlias.AdditionalKey == request.Features[index].AdditionalKey);
                    }

                    listFeature.Add(subListFeatures);
                }
                // Added once after the loop, so the OR of all feature groups is ANDed with the
                // conditions already on the query.
                qo.Where(listFeature);
            }

            return qo;
        }

        /// <summary>
        /// Appends ORDER BY clauses in the order the field names appear in pagingData.Sort, and
        /// uses one direction for all of them. Names are matched after trimming, in either
        /// snake_case or PascalCase form; unrecognised names add nothing. The local alias variables
        /// must keep the same names as those in BuildLicenseProcurementQuery, because QueryOver
        /// resolves an alias by its variable name.
        /// </summary>
        private void Sort(IQueryOver<LicenseProcurement, LicenseProcurement> query, PagingData pagingData)
        {
            LicenseProcurement licenseProcAlias = null;
            License licenseAlias = null;
            LicenseServer licSrv = null;
            FeatureDescription featureDescriptionAlias = null;

            // Ascending is the default when Direction is null or blank. Any other non-blank value
            // besides "asc" (case-insensitive) gives descending; for example, "DESC" and "down"
            // both sort descending.
            int sortDir = (int)SortDirection.Asc;
            List<string> sortFields = pagingData.Sort;
            if (pagingData.Direction != null && pagingData.Direction.Trim() != "")
            {
                if (pagingData.Direction.Trim().ToLower() == "asc")
                {
                    sortDir = (int)SortDirection.Asc;
                }
                else
                {
                    sortDir = (int)SortDirection.Dsc;
                }
            }
            // Fields are applied in list order, so ["vendor", "quantity"] sorts by vendor first
            // and uses quantity only to break ties.
            if (sortFields != null)
            {
                foreach (var str in sortFields)
                {
                    switch (str.Trim())
                    {
                        case "server":
                        case "Server":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licSrv.Description).Asc();
                            else
                                query.OrderBy(() => licSrv.Description).Desc();
                            break;
                        case "feature_name":
                        case "FeatureName":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseAlias.Name).Asc();
                            else
                                query.OrderBy(() => licenseAlias.Name).Desc();
                            break;
                        // This ordering works only when BuildLicenseProcurementQuery has joined
                        // featureDescriptionAlias. It does that solely when the untrimmed sort
                        // entry equals product_name or ProductName.
                        case "product_name":
                        case "ProductName":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => featureDescriptionAlias.Description).Asc();
                            else
                                query.OrderBy(() => featureDescriptionAlias.Description).Desc();
                            break;
                        case "vendor":
                        case "Vendor":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseAlias.Vendor).Asc();
                            else
                                query.OrderBy(() => licenseAlias.Vendor).Desc();
                            break;
                        case "issued_date":
                        case "IssuedDate":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseProcAlias.Issued).Asc();
                            else
                                query.OrderBy(() => licenseProcAlias.Issued).Desc();
                            break;
                        case "start_date":
                        case "StartDate":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseProcAlias.StartDate).Asc();
                            else
                                query.OrderBy(() => licenseProcAlias.StartDate).Desc();
                            break;
                        case "expiration_date":
                        case "ExpirationDate":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseProcAlias.ExpirationDate).Asc();
                            else
                                query.OrderBy(() => licenseProcAlias.ExpirationDate).Desc();
                            break;
                        case "quantity":
                        case "Quantity":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseProcAlias.Quantity).Asc();
                            else
                                query.OrderBy(() => licenseProcAlias.Quantity).Desc();
                            break;
                        case "version":
                        case "Version":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseAlias.Version).Asc();
                            else
                                query.OrderBy(() => licenseAlias.Version).Desc();
                            break;
                        case "vendor_string":
                        case "VendorString":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseAlias.VendorString).Asc();
                            else
                                query.OrderBy(() => licenseAlias.VendorString).Desc();
                            break;
                        case "vendor_info":
                        case "VendorInfo":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseProcAlias.VendorInfo).Asc();
                            else
                                query.OrderBy(() => licenseProcAlias.VendorInfo).Desc();
                            break;
                        case "notice":
                        case "Notice":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseProcAlias.Notice).Asc();
                            else
                                query.OrderBy(() => licenseProcAlias.Notice).Desc();
                            break;
                        case "type":
                        case "LicenseType":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseAlias.LicenseType).Asc();
                            else
                                query.OrderBy(() => licenseAlias.LicenseType).Desc();
                            break;
                        case "asset_info":
                        case "AssetInfo":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseProcAlias.AssetInfo).Asc();
                            else
                                query.OrderBy(() => licenseProcAlias.AssetInfo).Desc();
                            break;
                        case "sn":
                        case "SN":
                            if (sortDir == (int)SortDirection.Asc)
                                query.OrderBy(() => licenseProcAlias.SN).Asc();
                            else
                                query.OrderBy(() => licenseProcAlias.SN).Desc();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Counts every row the filter matches, without paging or sorting, so a caller can pair it
        /// with GetByFilter to report the total alongside one page. Unlike GetByFilter, exceptions
        /// are not caught here.
        /// </summary>
        internal long GetTotalByFilter(LicensesProcurementRequest request, List<int> deniedServersIds)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (session.BeginTransaction())
                {
                    return BuildLicenseProcurementQuery(request, session, deniedServersIds).RowCountInt64();
                }
            }
        }

        /// <summary>
        /// Looks up procurements by exact server description, vendor and feature name, plus
        /// optional license type and additional key; null or empty strings leave their column
        /// unconstrained. It has no server Enabled filter, unlike the filter and expiration
        /// queries. On any query exception it logs and returns null.
        /// </summary>
        internal IList<LicenseProcurement> GetByServerVendorFeature(string server, string vendor, string feature,
                                Nullable<LicenseTypes> licenseType, bool includeObsolete, string additionalKey = null)
        {
            LicenseProcurement licenseProcAlias = null;
            License licenseAlias = null;
            LicenseServer licenseServerAlias = null;
            IList<LicenseProcurement> licLst = null;

            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            {
                var qo = session.QueryOver<LicenseProcurement>(() => licenseProcAlias)
                                              .JoinAlias(() => licenseProcAlias.ParentLicense, () => licenseAlias)
                                              .JoinAlias(() => licenseAlias.ParentServer, () => licenseServerAlias);

                // Obsolete here means only that DateToUTC is set. Expiration dates are not
                // checked, so expired but never-ended procurements are still returned.
                if(!includeObsolete)
                {
                    qo.Where(() => licenseProcAlias.DateToUTC == null);
                }

                if (!string.IsNullOrEmpty(server))
                {
                    qo.Where(() => licenseServerAlias.Description == server);
                }

                if (!string.IsNullOrEmpty(vendor))
                {
                    qo.Where(() => licenseAlias.Vendor == vendor);
                }

                if (!string.IsNullOrEmpty(feature))
                {
                    qo.Where(() => licenseAlias.Name == feature);
                }

                if (licenseType.HasValue)
                {
                    qo.Where(() => licenseAlias.LicenseType == licenseType);
                }

                if (!string.IsNullOrEmpty(additionalKey))
                {
                    qo.Where(() => licenseAlias.AdditionalKey == additionalKey);
                }

                try
                {
                    licLst = qo.List();

                }
                catch (Exception e)
                {
                    // The log line names only server, vendor and feature; the license type and
                    // additional key are not included.
                    _logger.Error(String.Format("Could not get LicenseProcurement by Server: [{0}] Vendor: [{1}] Feature: [{2}]",
                                                server, vendor, feature), e);
                }
            }

            return licLst;
        }

        /// <summary>
        /// Returns procurements on enabled servers (Enabled value 49) whose expiration date
        /// satisfies conditionOperator against today plus daysToExpiration. The server, vendor,
        /// feature, type and key filters are all ANDed on top. A query exception is logged and null
        /// is returned.
        /// </summary>
        internal IList<LicenseProcurement> GetExpirationByDays(bool includeObsolete, string server, string vendor,
                                                                List<FeatureVendorServer> features,
                                                                List<LicenseTypes> licenseTypes, string additionalKey,
                                                                AlertConditionOperator conditionOperator, int daysToExpiration)
        {
            LicenseProcurement licenseProcAlias = null;
            License licenseAlias = null;
            LicenseServer licenseServerAlias = null;
            IList<LicenseProcurement> licLst = null;

            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (session.BeginTransaction())
                {
                    var qo = session.QueryOver<LicenseProcurement>(() => licenseProcAlias)
                        .JoinAlias(() => licenseProcAlias.ParentLicense, () => licenseAlias)
                        .JoinAlias(() => licenseAlias.ParentServer, () => licenseServerAlias);

                    qo.Where(() => licenseServerAlias.Enabled == 49);
                    // Non-obsolete means no DateToUTC and an expiration date that exists and is
                    // today or later. This also excludes procurements that never expire, whatever
                    // operator is chosen.
                    if (!includeObsolete)
                    {
                        qo.Where(() => licenseProcAlias.DateToUTC == null
                                       && licenseProcAlias.ExpirationDate != null
                                       && licenseProcAlias.ExpirationDate >= DateTime.Today);
                    }

                    // The cutoff is a local midnight: with daysToExpiration 30 it is midnight
                    // thirty days from today. LessThan then keeps procurements expiring before
                    // that day. Equals matches only an ExpirationDate stored exactly at that
                    // midnight.
                    var dayToBeExpired = DateTime.Today.AddDays(daysToExpiration);

                    // An operator value without a case here adds no expiration condition, so the
                    // rest of the filters alone decide the result.
                    switch (conditionOperator)
                    {
                        case AlertConditionOperator.GreaterThan:

                            qo.Where(() => licenseProcAlias.ExpirationDate > dayToBeExpired);
                            break;
                        case AlertConditionOperator.GreaterThanOrEquals:
                            qo.Where(() => licenseProcAlias.ExpirationDate >= dayToBeExpired);
                            break;
                        case AlertConditionOperator.LessThan:
                            qo.Where(() => licenseProcAlias.ExpirationDate < dayToBeExpired);
                            break;
                        case AlertConditionOperator.LessThanOrEquals:
                            qo.Where(() => licenseProcAlias.ExpirationDate <= dayToBeExpired);
                            break;
                        case AlertConditionOperator.Equals:
                            qo.Where(() => licenseProcAlias.ExpirationDate == dayToBeExpired);
                            break;
                        case AlertConditionOperator.NotEqual:
                            qo.Where(() => licenseProcAlias.ExpirationDate != dayToBeExpired);
                            break;
                    }

                    if (!string.IsNullOrEmpty(server))
                    {
                        qo.Where(() => licenseServerAlias.Description == server);
                    }

                    if (!string.IsNullOrEmpty(vendor))
                    {
                        qo.Where(() => licenseAlias.Vendor == vendor);
                    }

                    // Unlike BuildLicenseProcurementQuery, the feature groups here are combined
                    // with the top-level server, vendor, licenseTypes and additionalKey filters
                    // rather than replacing them, so both must match.
                    if (features != null && features.Count > 0)
                    {
                        Disjunction listFeature = new Disjunction();
                        foreach (var feature in features)
                        {
                            Conjunction subListFeatures = new Conjunction();

                            // Feature names and versions are compared with equality here, not
                            // LIKE, so wildcard characters are matched literally.
                            subListFeatures.Add(() => licenseAlias.Name == feature.Feature);

                            // "AllVersions" skips the version condition. A null or empty version
                            // matches NULL or empty Version columns. A whitespace-only version is
                            // compared by equality, because this check uses IsNullOrEmpty rather
                            // than IsNullOrWhiteSpace.
                            if (feature.Version != "AllVersions")
                            {
                                if (!string.IsNullOrEmpty(feature.Version))
                                {
                                    subListFeatures.Add(() => licenseAlias.Version == feature.Version);
                                }
                                else
                                {
                                    subListFeatures.Add(() => licenseAlias.Version == null || licenseAlias.Version == string.Empty);
                                }
                            }

                            if (!string.IsNullOrEmpty(feature.Vendor))
                            {
                                subListFeatures.Add(() => licenseAlias.Vendor == feature.Vendor);
                            }

                            if (!string.IsNullOrEmpty(feature.Server))
                            {
                                subListFeatures.Add(() => licenseServerAlias.Description == feature.Server);
                            }

                            if (feature.LicenseType.HasValue)
                            {
                                subListFeatures.Add(() => licenseAlias.LicenseType == feature.LicenseType);
                            }

                            if (!string.IsNullOrWhiteSpace(feature.AdditionalKey))
                            {
                                subListFeatures.Add(() => licenseAlias.AdditionalKey == feature.AdditionalKey);
                            }

                            listFeature.Add(subListFeatures);

                        }

                        qo.Where(listFeature);
                    }

                    // A null or empty licenseTypes list adds no restriction and avoids an empty IN
                    // clause.
                    if (licenseTypes != null && licenseTypes.Count > 0)
                    {
                        qo.Where(Restrictions.On(() => licenseAlias.LicenseType).IsIn(licenseTypes));
                    }

                    if (!string.IsNullOrEmpty(additionalKey))
                    {
                        qo.Where(() => licenseAlias.AdditionalKey == additionalKey);
                    }

                    try
                    {
                        licLst = qo.List();
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Failed on GetByExpirationCondition", e);
                    }

                    return licLst;
                }
            }
        }

        /// <summary>
        /// Returns the first procurement still open (DateToUTC null) for the license with this id,
        /// or null when there is none. The query has no ordering, so if several are open, which one
        /// comes first is up to the database.
        /// </summary>
        internal LicenseProcurement GetByLicenseID(int licneseID)
        {
            LicenseProcurement licProc = null;

            using (ISession session = SessionProducer.Instance.OpenSession(_customerName, false))
            {
                // The DateToUTC restriction is set on the procurement before JoinQueryOver
                // switches the query to License, so the following Where filters on the license's
                // ID.
                IList < LicenseProcurement > licenseList = session.QueryOver<LicenseProcurement>()
                                                     .WhereRestrictionOn(l => l.DateToUTC)
                                                        .IsNull
                                                     .JoinQueryOver<License>(ll => ll.ParentLicense)
                                                     .Where(ll => ll.ID == licneseID)
                                                     .List();

                if (licenseList != null && licenseList.Count > 0)
                {
                    licProc = licenseList[0];
                }

                return licProc;
            }
        }

        /// <summary>
        /// Marks every still-open procurement of the license as ended, giving each one the
        /// license's own DateToUTC. license.DateToUTC must be set, because the cast throws when it
        /// is null. The changes become permanent only when the caller's transaction on this session
        /// commits.
        /// </summary>
        internal void SetObsoleteProcurements(License license, ISession session)
        {

            // Read once before the loop so every procurement gets the same end time.
            DateTime dateToUTC = (DateTime)license.DateToUTC;
            IList<LicenseProcurement> licenseList = session.QueryOver<LicenseProcurement>()
                                                     .Where(l => l.ParentLicense == license)
                                                     .WhereRestrictionOn(l => l.DateToUTC)
                                                        .IsNull
                                                     .List();

            if (licenseList != null && licenseList.Count > 0)
            {
                foreach (var lic in licenseList)
                {
                    // Procurements already carrying a DateToUTC are excluded by the query, so
                    // their earlier end dates are never overwritten.
                    lic.DateToUTC = dateToUTC;
                    session.Update(lic);
                }
            }
        }

        /// <summary>
        /// Returns procurements whose parent license id is in the list. A null list skips the query
        /// and returns null.
        /// </summary>
        public IList<LicenseProcurement> GetByLicenseIDsList(List<int> licenseIDsList, bool includeObsolete)
        {
            LicenseProcurement licenseProcAlias = null;
            IList<LicenseProcurement> licenseList = null;

            using (ISession session = SessionProducer.Instance.OpenSession(_customerName, false))
            {
                if (licenseIDsList != null)
                {
                    var qo = session.QueryOver<LicenseProcurement>(() => licenseProcAlias)
                        .WhereRestrictionOn(() => licenseProcAlias.ParentLicense.ID).IsIn(licenseIDsList);

                    if (!includeObsolete)
                    {
                        // Active here means expiration is missing or later than the current local
                        // time, and DateToUTC is missing or later than UTC now. This differs from
                        // BuildLicenseProcurementQuery, which compares expiration with today's
                        // date: a procurement expiring at midnight today is kept there but dropped
                        // here.
                        qo.Where(() => (licenseProcAlias.ExpirationDate == null
                                        || licenseProcAlias.ExpirationDate > DateTime.Now)
                                       && (licenseProcAlias.DateToUTC == null
                                           || licenseProcAlias.DateToUTC != null
                                           && licenseProcAlias.DateToUTC > DateTime.UtcNow));
                    }

                    licenseList = qo.List();
                }
            }

            return licenseList;
        }
    }
}
