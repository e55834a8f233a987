/*
 * Answers two node-locked FLEXlm licence reports from history rows. The first sums session seconds
 * per licence and user. The second lists current licences with no session in the period. Both
 * match on server type, drop deleted servers and apply the request filters through AddNNUFilters.
 * Each opens its own session and transaction per call. Sorting runs only when paging data is
 * present. Both finish in Page, which cuts in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Services.DataContracts.NNU;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using SeltaNo.DbCore;
using SeltaNo.Shared;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        /// <summary>
        /// Matched exactly against the server's LmType column.
        /// </summary>
        private const string NNULicenseServerType = "FLEXlm";

        /// <summary>
        /// Kept as object[] because Restrictions.In takes an object array.
        /// </summary>
        private static readonly object[] NNULicenseTypes = { LicenseTypes.Nodelocked, LicenseTypes.Node_locked_Subscription };

        /// <summary>
        /// Use of the node-locked FLEXlm licences (the NNU licences of FeaturesStatisticsCache) in
        /// the request's period: one row per licence and user, Usage the seconds of the sessions
        /// that overlap the period (open sessions up to now). A chart request gets the top
        /// CHART_TOP_NUMBER_OF_RESULTS by Usage; otherwise the rows are sorted by the paging data
        /// and, when it pages, cut to the page with totalResults the full count (else null).
        /// </summary>
        public IList<NNUUsage> GetNNUUsage(IList<int> deniedServers, GetNNUUsageRequest request, out int? totalResults)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // Chart and unpaged results leave totalResults null.
            totalResults = null;
            // The aliases stay null; QueryOver reads the lambdas that mention them and never
            // dereferences them.
            LicenseInUseHS usageAlias = null;
            License licenseAlias = null;
            LicenseServer serverAlias = null;
            User userAlias = null;
            NNUUsage nnuUsageAlias = null;
            // Null when the request has no BaseInfo or no paging, which skips both sorting and
            // paging.
            var pagingData = request.BaseInfo?.PagingData;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true, 120))
            using (session.BeginTransaction())
            {
                // A session overlaps when it starts by the period's end and ends at or after its
                // start or is still open; for period 10:00–11:00, 09:30–10:15 matches and
                // 09:00–09:59 does not. The left join keeps sessions with no user, grouped under a
                // null UserName.
                var query = session.QueryOver(() => usageAlias)
                    .JoinAlias(() => usageAlias.ParentLicense, () => licenseAlias)
                    .JoinAlias(() => licenseAlias.ParentServer, () => serverAlias)
                    .JoinAlias(() => usageAlias.LicenseUser, () => userAlias, JoinType.LeftOuterJoin)
                    .Where(() => serverAlias.LmType == NNULicenseServerType)
                    .And(() => serverAlias.Enabled != (char)SwitchState.DELETED)
                    .And(Restrictions.In(Projections.Property(() => licenseAlias.LicenseType), NNULicenseTypes))
                    .And(() => usageAlias.StartTime <= request.EndTimeUTC)
                    .And(() => usageAlias.EndTime == null || usageAlias.EndTime >= request.StartTimeUTC);

                // AddNNUFilters names "licenseAlias" and "serverAlias" as strings, which match
                // these local variable names; renaming the locals breaks its restrictions.
                AddNNUFilters(query, request, deniedServers);

                // Session end is EndTime, else EndTimeCandidate, else the current UTC time, so
                // open sessions count up to now.
                var end = Projections.SqlFunction("COALESCE", NHibernateUtil.DateTime,
                    Projections.Property(() => usageAlias.EndTime), Projections.Property(() => usageAlias.EndTimeCandidate), Projections.Constant(DateTime.UtcNow));
                // Seconds run from the session's own start, not from the period start: a
                // 09:30–10:15 session gives 2700 for a 10:00–11:00 period.
                var seconds = DateProjections.DateDiff("second", Projections.Property(() => usageAlias.StartTime), end, SessionProducer.Instance.DBType);

                // Groups on vendor, server, asset key, feature, version and user. Quantity is not
                // grouped, so MAX yields one value per row. AliasToBean fills NNUUsage properties
                // by these alias names.
                query.SelectList(list => list
                    .SelectGroup(() => licenseAlias.Vendor).WithAlias(() => nnuUsageAlias.Vendor)
                    .SelectGroup(() => serverAlias.Description).WithAlias(() => nnuUsageAlias.ServerName)
                    .SelectGroup(() => licenseAlias.AdditionalKey).WithAlias(() => nnuUsageAlias.AssetInfo)
                    .SelectGroup(() => licenseAlias.Name).WithAlias(() => nnuUsageAlias.FeatureName)
                    .SelectGroup(() => licenseAlias.Version).WithAlias(() => nnuUsageAlias.Version)
                    .SelectGroup(() => userAlias.UserName).WithAlias(() => nnuUsageAlias.UserName)
                    .Select(Projections.Max(Projections.Property(() => licenseAlias.Quantity))).WithAlias(() => nnuUsageAlias.Quantity)
                    .Select(Projections.Sum(seconds)).WithAlias(() => nnuUsageAlias.Usage));

                // The chart is ordered by summed usage, largest first, and cut in SQL; paging is
                // ignored and totalResults stays null.
                if (request.IsChart)
                {
                    query.OrderByAlias(() => nnuUsageAlias.Usage).Desc();
                    return query.TransformUsing(Transformers.AliasToBean<NNUUsage>())
                        .Take(CHART_TOP_NUMBER_OF_RESULTS)
                        .List<NNUUsage>();
                }

                // Without paging data the row order is whatever the database returns.
                if (pagingData != null)
                {
                    SortNNUUsage(query, pagingData);
                }

                // Every matching row is loaded; Page cuts the list in memory afterwards.
                IList<NNUUsage> usages = query.TransformUsing(Transformers.AliasToBean<NNUUsage>()).List<NNUUsage>();
                return Page(usages, pagingData, out totalResults);
            }
        }

        /// <summary>
        /// The current node-locked FLEXlm licences (same filters as GetNNUUsage) with no session
        /// overlapping the request's period; Usage is 0 and UserName empty. Sorted and paged in
        /// memory like GetNNUUsage.
        /// </summary>
        public IList<NNUUsage> GetNNUNotUsed(GetNNUUsageRequest request, IList<int> deniedServers, out int? totalResults)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            totalResults = null;
            License licenseAlias = null;
            LicenseServer serverAlias = null;
            LicenseInUseHS usageAlias = null;
            NNUUsage nnuUsageAlias = null;
            var pagingData = request.BaseInfo?.PagingData;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true, 120))
            using (session.BeginTransaction())
            {
                // Correlated on the outer licence: any session of that licence overlapping the
                // period. The constant 1 is selected because only existence matters.
                var usedInPeriod = QueryOver.Of(() => usageAlias)
                    .Where(Restrictions.EqProperty(Projections.Property(() => usageAlias.ParentLicense.ID), Projections.Property(() => licenseAlias.ID)))
                    .And(() => usageAlias.StartTime <= request.EndTimeUTC)
                    .And(() => usageAlias.EndTime == null || usageAlias.EndTime >= request.StartTimeUTC)
                    .Select(Projections.Constant(1));

                // A null DateToUTC keeps only current licences. With no user join, each row is one
                // licence.
                var query = session.QueryOver(() => licenseAlias)
                    .JoinAlias(() => licenseAlias.ParentServer, () => serverAlias)
                    .Where(() => serverAlias.LmType == NNULicenseServerType)
                    .And(() => serverAlias.Enabled != (char)SwitchState.DELETED)
                    .And(() => licenseAlias.DateToUTC == null)
                    .And(Restrictions.In(Projections.Property(() => licenseAlias.LicenseType), NNULicenseTypes))
                    .WithSubquery.WhereNotExists(usedInPeriod);

                AddNNUFilters(query, request, deniedServers);

                // Usage and UserName are not projected, so they keep whatever NNUUsage gives an
                // unset property.
                IList<NNUUsage> notUsed = query.SelectList(list => list
                        .Select(() => licenseAlias.Vendor).WithAlias(() => nnuUsageAlias.Vendor)
                        .Select(() => serverAlias.Description).WithAlias(() => nnuUsageAlias.ServerName)
                        .Select(() => licenseAlias.AdditionalKey).WithAlias(() => nnuUsageAlias.AssetInfo)
                        .Select(() => licenseAlias.Name).WithAlias(() => nnuUsageAlias.FeatureName)
                        .Select(() => licenseAlias.Version).WithAlias(() => nnuUsageAlias.Version)
                        .Select(() => licenseAlias.Quantity).WithAlias(() => nnuUsageAlias.Quantity))
                    .TransformUsing(Transformers.AliasToBean<NNUUsage>())
                    .List<NNUUsage>();

                if (pagingData != null)
                {
                    // Sorting runs in memory here, and its returned list replaces the loaded one.
                    notUsed = SortNNUNotUsed(notUsed, pagingData);
                }

                return Page(notUsed, pagingData, out totalResults);
            }
        }

        /// <summary>
        /// The request's server, vendor and asset filters and the denied servers, on a query that
        /// joins the licence as "licenseAlias" and its server as "serverAlias".
        /// </summary>
        private static void AddNNUFilters<TRoot>(IQueryOver<TRoot, TRoot> query, GetNNUUsageRequest request, IList<int> deniedServers)
        {
            // Each filter applies only when its list has items; a null or empty list means no
            // restriction, not "match nothing".
            if (!request.Servers.IsNullOrEmpty())
            {
                query.And(Restrictions.In("serverAlias.ID", request.Servers.ToArray()));
            }
            if (!request.Vendors.IsNullOrEmpty())
            {
                query.And(Restrictions.In("licenseAlias.Vendor", request.Vendors.ToArray()));
            }
            if (!request.AssetInfos.IsNullOrEmpty())
            {
                query.And(Restrictions.In("licenseAlias.AdditionalKey", request.AssetInfos.ToArray()));
            }
            if (!deniedServers.IsNullOrEmpty())
            {
                // Denied servers are excluded even when they are also listed in request.Servers.
                query.And(Restrictions.Not(Restrictions.In("serverAlias.ID", deniedServers.ToArray())));
            }
        }

        private static IList<NNUUsage> Page(IList<NNUUsage> rows, PagingData pagingData, out int? totalResults)
        {
            totalResults = null;
            // With no paging data, paging switched off, or a page size of zero, all rows come back
            // and totalResults stays null.
            if (pagingData == null || !pagingData.HasPaging || pagingData.NumOfRecord == 0)
            {
                return rows;
            }

            // The total is counted before the cut: with 45 rows, start 40 and size 20, five rows
            // come back and the total is 45. A start past the end gives an empty page.
            totalResults = rows.Count;
            return rows.Skip(pagingData.StartRecord).Take(pagingData.NumOfRecord).ToList();
        }
    }
}
