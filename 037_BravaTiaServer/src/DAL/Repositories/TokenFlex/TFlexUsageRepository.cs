/*
 * Reads and writes a customer's daily token-usage rows through NHibernate. Add, UsageExistsForDate
 * and DeleteTokenUsage work on a session the caller passes in, so the caller owns that
 * transaction. GetReferenceRecords, GetTokenUsage and GetDoubleConsumption each open their own
 * session and transaction for CustomerName. GetTokenUsage joins usage to family and user, adds
 * optional filters, projects grouped sums into TokenFlexAggregatedUsage, then orders and pages
 * through SortUsage. GetDoubleConsumption lists suspected double-charge rows and keeps a row only
 * when the correlated subquery from GetDoubleConsumptionFromTotalUsagePeriodQuery finds a match;
 * SortDoubleConsumption orders and pages it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Domain.TokenFlex;
using SeltaNo.DbCore;
using SeltaNo.DbCore.HqlLayer;
using BravaTia.Server.Enums;
using BravaTia.Server.Services.DataContracts.TokenFlex;
using SeltaNo.Shared;
using BravaTia.Server.VO;
using BravaTia.Server.VO.TokenFlex;

namespace BravaTia.Server.DAL.Repositories.TokenFlex
{
    /// <summary>
    /// Repository for TFlexUsage rows keyed by a nullable int ID. Query results are projected into
    /// report types rather than returned as entities, except in GetReferenceRecords.
    /// </summary>
    public class TFlexUsageRepository : RepositoryBase<TFlexUsage, int?>
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(TFlexUsageRepository));

        /// <summary>
        /// Row cap for chart requests: a chart always reads records 0 to 9 of its ranking.
        /// </summary>
        private static readonly int CHART_TOP_NUMBER_OF_RESULTS = 10;

        /// <summary>
        /// The customer name goes to the base constructor, together with item =&gt; item.ID as the
        /// key selector.
        /// </summary>
        public TFlexUsageRepository(string custName) : base(custName, item => item.ID, null, null)
        {
        }

        /// <summary>
        /// Saves on the caller's session and does not commit, so the caller's transaction decides
        /// when the row is written.
        /// </summary>
        public async Task Add(TFlexUsage usage, ISession session)
        {
            await session.SaveAsync(usage);
        }

        /// <summary>
        /// Ignores the time of day of referenceDate and counts rows of every server and vendor on
        /// that day.
        /// </summary>
        public async Task<bool> UsageExistsForDate(DateTime referenceDate, ISession session)
        {
            // Equality against referenceDate.Date matches only rows whose UsageDate is stored at
            // midnight; a 14:30 argument matches that day's midnight rows.
            int usagesCount = await session.QueryOver<TFlexUsage>()
                .Where(u => u.UsageDate == referenceDate.Date)
                .RowCountAsync();

            return usagesCount > 0;
        }

        public async Task<int> DeleteTokenUsage(DateTime referenceDate, string vendor, ISession session)
        {
            // HQL table handles for the delete target and for the family lookup.
            var table = Hql.Table<TFlexUsage>();
            var family = Hql.Table<TFlexFamily>();
            // Subquery of the IDs of families whose Vendor equals the argument. If no family has
            // that vendor, the IN list is empty and the delete removes no rows.
            var vendorFamilies = Hql.Select(family, new[] { family.Column<int?>(f => f.ID) }, where: Hql.Equal(family.Column<string>(f => f.Vendor), vendor));

            // Removes every usage row of the vendor's families for that calendar day, whatever its
            // server; other vendors' rows of the day stay. The call returns the number of rows deleted.
            var usageDeleteHql = Hql
                .Delete<TFlexUsage>(table, Hql.And(Hql.Equal(table.Column<DateTime>(u => u.UsageDate), referenceDate.Date),
                    Hql.In(table.Column<int?>(u => u.Family.ID), vendorFamilies)));

            // Runs as one bulk statement inside the caller's session and transaction. TFlexUsage
            // objects already loaded in that session are not updated by it.
            return await session.ExecuteUpdateAsync(usageDeleteHql);
        }

        /// <summary>
        /// Returns the day's rows that have no server, matching the day the same way
        /// UsageExistsForDate does. The list is loaded in full before the session it opens is
        /// disposed.
        /// </summary>
        public async Task<IList<TFlexUsage>> GetReferenceRecords(DateTime referenceDate)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (session.BeginTransaction())
            {
                return await session.QueryOver<TFlexUsage>()
                    .Where(u => u.UsageDate == referenceDate.Date)
                    .Where(u => u.Server == null)
                    .ListAsync();
            }
        }

        /// <summary>
        /// rowCount is set only for a paged, non-chart, non-export request. It is the number of
        /// groups before Skip and Take, not the number of usage rows.
        /// </summary>
        public IList<TokenFlexAggregatedUsage> GetTokenUsage(IList<int> deniedServersIDs, TokenFlexUsageRequest request, out int? rowCount)
        {
            IList<TokenFlexAggregatedUsage> result = null;

            TFlexUsage tFlexUsageAlias = null;
            TFlexFamily tFlexFamilyAlias = null;
            User userAlias = null;
            TokenFlexAggregatedUsage aggUsageAlias = null;
            
            // Stays null for exports, for requests without paging and for charts.
            rowCount = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (session.BeginTransaction())
            {
                // JoinAlias uses inner joins, so usage rows lacking a family or a user never
                // appear. The date range is inclusive at both ends, and the filters below are
                // ANDed onto it.
                IQueryOver<TFlexUsage, TFlexUsage> query = session.QueryOver<TFlexUsage>(() => tFlexUsageAlias)
                    .JoinAlias(() => tFlexUsageAlias.Family, () => tFlexFamilyAlias)
                    .JoinAlias(() => tFlexUsageAlias.User, () => userAlias)
                    .Where(() => tFlexUsageAlias.UsageDate >= request.StartDateInvariant && tFlexUsageAlias.UsageDate <= request.EndDateInvariant);

                // Where LS -> Specific/License-Manager
                if (!request.LicenseServersIDs.IsNullOrEmpty())
                    query.Where(Restrictions.In(Projections.Property(() => tFlexUsageAlias.Server.ID), request.LicenseServersIDs.ToArray()));
                else
                    query.Where(() => tFlexUsageAlias.Server == null); // If no LS is provided only get license-manager tokens

                // Where LS NOT IN (LS1, LS2 ,...)
                if (!deniedServersIDs.IsNullOrEmpty())
                    query.Where(Restrictions.Not(Restrictions.In(Projections.Property(() => tFlexUsageAlias.Server.ID), deniedServersIDs.ToArray())));


                // Where Families
                if (!request.Families.IsNullOrEmpty())
                    query.Where(Restrictions.In(Projections.Property(() => tFlexFamilyAlias.FamilyName), request.Families.ToArray()));

                // Where Users
                if (!request.UserIDs.IsNullOrEmpty())
                    query.Where(Restrictions.In(Projections.Property(() => tFlexUsageAlias.User.ID), request.UserIDs.ToArray()));


                // Group keys go in first, then aggregates. Every non-key column is wrapped in Max
                // so the query stays valid under GROUP BY. Because those columns hang off the
                // grouped family or user ID, Max just yields that ID's single value.
                QueryOverProjectionBuilder<TFlexUsage> projBuilder = new QueryOverProjectionBuilder<TFlexUsage>();

                // Charts get no period key, so each family or user yields one total over the whole
                // date range.
                if (!request.IsChart)
                {
                    // Day, Week and Year each add one key. Any other value, such as Off, adds
                    // none.
                    if (request.GroupByPeriod == TokenFlexGroupByPeriod.Day)
                        projBuilder.SelectGroup(() => tFlexUsageAlias.UsageDate).WithAlias(() => aggUsageAlias.UsageDate);
                    else if (request.GroupByPeriod == TokenFlexGroupByPeriod.Week)
                        projBuilder.SelectGroup(() => tFlexUsageAlias.UsageWeekOfYear).WithAlias(() => aggUsageAlias.UsageWeekOfYear);
                    else if (request.GroupByPeriod == TokenFlexGroupByPeriod.Month)
                    {
                        // Month also groups by year, so the same month in two different years
                        // stays in two separate rows.
                        projBuilder.SelectGroup(() => tFlexUsageAlias.UsageMonthOfYear).WithAlias(() => aggUsageAlias.UsageMonthOfYear);
                        projBuilder.SelectGroup(() => tFlexUsageAlias.UsageYear).WithAlias(() => aggUsageAlias.UsageYear);
                    }
                    else if (request.GroupByPeriod == TokenFlexGroupByPeriod.Year)
                        projBuilder.SelectGroup(() => tFlexUsageAlias.UsageYear).WithAlias(() => aggUsageAlias.UsageYear);
                }
                // Any GroupByType other than Family groups by user.
                if (request.GroupByType == TokenFlexGroupByType.Family)
                {
                    // Grouping is by family ID, not by name, so two families sharing a name stay
                    // in separate rows. DateTo is what the "DeprecatedDate" sort name refers to.
                    projBuilder.SelectGroup(() => tFlexFamilyAlias.ID)
                        .SelectMax(() => tFlexFamilyAlias.FamilyName)
                        .WithAlias(() => aggUsageAlias.ProductFamilyName)
                        .SelectMax(() => tFlexFamilyAlias.DateTo)
                        .WithAlias(() => aggUsageAlias.DateTo);
                }
                else
                {
                    // One row per user ID. The name and email columns are carried along through
                    // Max.
                    projBuilder.SelectGroup(() => userAlias.ID)
                        .SelectMax(() => userAlias.UserName)
                        .WithAlias(() => aggUsageAlias.UserName)
                        .SelectMax(() => userAlias.FirstName)
                        .WithAlias(() => aggUsageAlias.FirstName)
                        .SelectMax(() => userAlias.LastName)
                        .WithAlias(() => aggUsageAlias.LastName)
                        .SelectMax(() => userAlias.Email)
                        .WithAlias(() => aggUsageAlias.Email);
                }

                // Combines each row's TokensWeight and its family's TokenRate into an Int64 value.
                // The sum of those values is reported as Tokens.
                var tokenSumProjection = Projections.Sum(NHibernateExtensions.Multiple(
                    NHibernateUtil.Int64,
                    Projections.Property(() => tFlexUsageAlias.TokensWeight),
                    Projections.Property(() => tFlexFamilyAlias.TokenRate)));

                // TokensWeight is the plain sum of weights, and ConsumptionTime is the total
                // session duration in seconds.
                projBuilder.SelectMax(() => tFlexFamilyAlias.Vendor).WithAlias(() => aggUsageAlias.Vendor)
                    .SelectSum(() => tFlexUsageAlias.TokensWeight).WithAlias(() => aggUsageAlias.TokensWeight)
                    .Select(tokenSumProjection).WithAlias(() => aggUsageAlias.Tokens)
                    .SelectSum(() => tFlexUsageAlias.TotalSessionsDurationInSeconds).WithAlias(() => aggUsageAlias.ConsumptionTime);

                // SelectList takes the builder filled above as the whole projection list.
                query.SelectList(_ => projBuilder);

                // PagingData is a reference, so the chart branch below rewrites the caller's own
                // paging settings in place.
                PagingData pagingData = request.BaseInfo.PagingData;

                // If a chart was requested, request custom pagingData
                if (request.IsChart)
                {
                    // Set after the projections are built, so it does not change this query's
                    // grouping. The caller's request keeps GroupByPeriod Off after the call.
                    request.GroupByPeriod = TokenFlexGroupByPeriod.Off;

                    // Filter results by top 10 descending
                    pagingData = pagingData ?? new PagingData();
                    pagingData.StartRecord = 0;
                    pagingData.NumOfRecord = CHART_TOP_NUMBER_OF_RESULTS;
                    // Most-used (counter) charts rank by Tokens and other charts by TokensWeight.
                    // ConsumptionTime breaks ties. The names must match the alias names SortUsage
                    // recognises.
                    pagingData.Sort = new List<string>() { request.ChartType == TokenFlexUsageChartType.MostUsed ? "Tokens" : "TokensWeight", "ConsumptionTime" };
                    pagingData.Direction = "desc";
                }

                // AliasToBean fills each property named by a projection alias. Period fields not
                // grouped on, and user or family fields of the other grouping, keep their
                // defaults.
                query.TransformUsing(Transformers.AliasToBean<TokenFlexAggregatedUsage>());

                // Exports and unpaged requests skip this block, so they return every group with no
                // ORDER BY at all.
                if (!request.BaseInfo.IsExport && pagingData != null && pagingData.HasPaging)
                {
                    if (!request.IsChart)
                    {
                        // The total is found by running the full grouped query once and counting
                        // the returned groups in memory, before any ordering or paging is added.
                        // Charts skip this extra round trip.
                        var resList = query.List<TokenFlexAggregatedUsage>();
                        rowCount = resList.Count;
                    }

                    // Ordering is added after the count. Skip and Take then page over groups, so a
                    // chart receives its top 10 ranked groups.
                    SortUsage(query, request, pagingData);
                    query.Skip(pagingData.StartRecord);
                    query.Take(pagingData.NumOfRecord);
                }
                
                // The query only reads. The transaction is disposed without a commit.
                result = query.List<TokenFlexAggregatedUsage>();
            }

            return result;
        }

        /// <summary>
        /// Each name in Sort adds one ORDER BY on the matching projection alias, in list order, so
        /// the first name is the primary key. Every key uses the same SortByAscending direction.
        /// Names are trimmed and matched case-sensitively, and a name that matches no case adds no
        /// key of its own.
        /// </summary>
        private void SortUsage(IQueryOver<TFlexUsage, TFlexUsage> query, TokenFlexUsageRequest request, PagingData pagingData)
        {
            TokenFlexAggregatedUsage aggUsageAlias = null;

            IQueryOverOrderBuilder<TFlexUsage, TFlexUsage> orderBuilder;
            // With a null Sort list no ordering is added, and paging then runs over an unordered
            // result.
            if (pagingData.Sort != null)
            {
                orderBuilder = null;
                foreach (string sortColumn in pagingData.Sort)
                {
                    switch (sortColumn.Trim())
                    {
                        case nameof(aggUsageAlias.ConsumptionTime):
                            orderBuilder = query.OrderByAlias(() => aggUsageAlias.ConsumptionTime);
                            break;
                        case nameof(aggUsageAlias.Email):
                            orderBuilder = query.OrderByAlias(() => aggUsageAlias.Email);
                            break;
                        case nameof(aggUsageAlias.FirstName):
                            orderBuilder = query.OrderByAlias(() => aggUsageAlias.FirstName);
                            break;
                        // Maps to the period key or keys of the request's grouping. For Month,
                        // ascending order puts month 12 of one year before month 1 of the next
                        // year.
                        case "GroupByPeriod":
                            if (request.GroupByPeriod == TokenFlexGroupByPeriod.Day)
                                orderBuilder = query.OrderByAlias(() => aggUsageAlias.UsageDate);
                            else if (request.GroupByPeriod == TokenFlexGroupByPeriod.Week)
                                orderBuilder = query.OrderByAlias(() => aggUsageAlias.UsageWeekOfYear);
                            else if (request.GroupByPeriod == TokenFlexGroupByPeriod.Month)
                            {
                                // The sort direction is set on the year key here. The month key is
                                // added as a second ordering, and its direction is set by the
                                // common block after the switch.
                                orderBuilder = query.OrderByAlias(() => aggUsageAlias.UsageYear);
                                if (pagingData.SortByAscending)
                                    orderBuilder.Asc();
                                else
                                    orderBuilder.Desc();
                                // Replacing the builder here lets the common block after the
                                // switch set the month key's direction.
                                orderBuilder = query.OrderByAlias(() => aggUsageAlias.UsageMonthOfYear);
                            }
                            else if (request.GroupByPeriod == TokenFlexGroupByPeriod.Year)
                                orderBuilder = query.OrderByAlias(() => aggUsageAlias.UsageYear);
                            break;
                        case nameof(aggUsageAlias.LastName):
                            orderBuilder = query.OrderByAlias(() => aggUsageAlias.LastName);
                            break;
                        case nameof(aggUsageAlias.ProductFamilyName):
                            orderBuilder = query.OrderByAlias(() => aggUsageAlias.ProductFamilyName);
                            break;
                        case nameof(aggUsageAlias.Tokens):
                            orderBuilder = query.OrderByAlias(() => aggUsageAlias.Tokens);
                            break;
                        case nameof(aggUsageAlias.TokensWeight):
                            orderBuilder = query.OrderByAlias(() => aggUsageAlias.TokensWeight);
                            break;
                        case nameof(aggUsageAlias.UserName):
                            orderBuilder = query.OrderByAlias(() => aggUsageAlias.UserName);
                            break;
                        case nameof(aggUsageAlias.Vendor):
                            orderBuilder = query.OrderByAlias(() => aggUsageAlias.Vendor);
                            break;
                        // "DeprecatedDate" is the name callers use for the family's DateTo column.
                        case "DeprecatedDate":
                            orderBuilder = query.OrderByAlias(() => aggUsageAlias.DateTo);
                            break;
                    }

                    // OrderByAlias alone adds nothing; an order enters the query only once Asc or
                    // Desc is called on its builder, so this call applies each key.
                    if (orderBuilder != null)
                    {
                        if (pagingData.SortByAscending)
                            orderBuilder.Asc();
                        else
                            orderBuilder.Desc();
                    }
                }
            }
        }

        /// <summary>
        /// Returns one row per flagged usage row with no grouping. rowCount follows the same paging
        /// rule as GetTokenUsage.
        /// </summary>
        public IList<TokenFlexDoubleConsumption> GetDoubleConsumption(IList<int> deniedServersIDs, TokenFlexDoubleConsumptionRequest request, out int? rowCount)
        {
            IList<TokenFlexDoubleConsumption> result = null;

            TFlexUsage tFlexUsageAlias = null;
            TFlexFamily tFlexFamilyAlias = null;
            User userAlias = null;
            TokenFlexDoubleConsumption consumptionAlias = null;
            LicenseInUseHS firstSessionAlias = null;
            LicenseInUseHS secondSessionAlias = null;
            LicenseServer licenseServerAlias = null;

            rowCount = null;

            // The outer query's user ID and family ID projections are handed to the subquery,
            // which ties its groups to the current outer row.
            PropertyProjection userProperty = Projections.Property(() => userAlias.ID);
            PropertyProjection familyProperty = Projections.Property(() => tFlexFamilyAlias.ID);

            // The outer query keeps only rows that have a server, carry the double-charge flag and
            // fall in the date range. The EXISTS subquery then decides the rest.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (session.BeginTransaction())
            {
                // QueryOver<Entity, Root>
                IQueryOver<TFlexUsage, TFlexUsage> query = session
                    .QueryOver<TFlexUsage>(() => tFlexUsageAlias)
                    .JoinAlias(() => tFlexUsageAlias.Family, () => tFlexFamilyAlias)
                    .JoinAlias(() => tFlexUsageAlias.User, () => userAlias)
                    .Where(() => tFlexUsageAlias.Server != null)
                    .Where(() => tFlexUsageAlias.DoubleChargeSuspect == CharBool.True)
                    .Where(() => tFlexUsageAlias.UsageDate >= request.StartDateInvariant && tFlexUsageAlias.UsageDate <= request.EndDateInvariant)
                    .WithSubquery.WhereExists(GetDoubleConsumptionFromTotalUsagePeriodQuery(deniedServersIDs, request, userProperty, familyProperty));

                // Where LS -> Specific/License-Manager
                if (!request.LicenseServersIDs.IsNullOrEmpty())
                    query.Where(Restrictions.In(Projections.Property(() => tFlexUsageAlias.Server.ID), request.LicenseServersIDs.ToArray()));

                // Where LS NOT IN (LS1, LS2 ,...)
                if (!deniedServersIDs.IsNullOrEmpty())
                    query.Where(Restrictions.Not(Restrictions.In(Projections.Property(() => tFlexUsageAlias.Server.ID), deniedServersIDs.ToArray())));

                // Where Users
                if (!request.UserIDs.IsNullOrEmpty())
                    query.Where(Restrictions.In(Projections.Property(() => tFlexUsageAlias.User.ID), request.UserIDs.ToArray()));

                // Needed to aggregate tokens on result
                IProjection tokenSumProjection = NHibernateExtensions.Multiple(
                    NHibernateUtil.Int64,
                    Projections.Property(() => tFlexUsageAlias.TokensWeight),
                    Projections.Property(() => tFlexFamilyAlias.TokenRate));

                // Plain Select calls with no group keys, so Tokens here is the combined value of a
                // single row rather than a sum.
                QueryOverProjectionBuilder<TFlexUsage> projBuilder = new QueryOverProjectionBuilder<TFlexUsage>();
                projBuilder.Select(() => tFlexFamilyAlias.Vendor).WithAlias(() => consumptionAlias.Vendor)
                        .Select(() => tFlexFamilyAlias.FamilyName).WithAlias(() => consumptionAlias.ProductFamilyName)
                        .Select(() => tFlexFamilyAlias.DateTo).WithAlias(() => consumptionAlias.DateTo)
                        .Select(() => userAlias.UserName).WithAlias(() => consumptionAlias.UserName)
                        .Select(() => userAlias.FirstName).WithAlias(() => consumptionAlias.FirstName)
                        .Select(() => userAlias.LastName).WithAlias(() => consumptionAlias.LastName)
                        .Select(() => userAlias.Email).WithAlias(() => consumptionAlias.Email)
                        .Select(() => tFlexFamilyAlias.TokenRate).WithAlias(() => consumptionAlias.TokenRate)
                        .Select(tokenSumProjection).WithAlias(() => consumptionAlias.Tokens)
                        .Select(() => tFlexUsageAlias.UsageDate).WithAlias(() => consumptionAlias.ReductionDateServerTime)
                        .Select(() => firstSessionAlias.LmStartTime).WithAlias(() => consumptionAlias.FirstChargeDateUTC)
                        .Select(() => secondSessionAlias.LmStartTime).WithAlias(() => consumptionAlias.SecondChargeDateUTC)
                        .Select(() => licenseServerAlias.TimeZone).WithAlias(() => consumptionAlias.LicenseServerTimeZone);

                query.SelectList(_ => projBuilder);

                // The same PagingData object is used both for the count and for the paging below.
                PagingData pagingData = request.BaseInfo.PagingData;

                // For pagination we need the total resultset count
                if (!request.BaseInfo.IsExport && pagingData != null && pagingData.HasPaging)
                {
                    // The count runs before the server and session joins below are added, so it
                    // counts the filtered usage rows without those joins.
                    rowCount = query.RowCount();
                }

                // .Left applies to the join after it: the second double-charge session is a left
                // join, so its columns may be null (a session running across midnight is flagged
                // with no second session). The first session and the server use inner joins.
                query.JoinAlias(() => tFlexUsageAlias.Server, () => licenseServerAlias)
                    .JoinAlias(() => tFlexUsageAlias.FirstDoubleChargeSession, () => firstSessionAlias).Left
                    .JoinAlias(() => tFlexUsageAlias.SecondDoubleChargeSession, () => secondSessionAlias);

                // Exports and unpaged requests return every matching row with no ORDER BY.
                if (!request.BaseInfo.IsExport && pagingData != null && pagingData.HasPaging)
                {
                    SortDoubleConsumption(query, pagingData);
                    query.Skip(pagingData.StartRecord);
                    query.Take(pagingData.NumOfRecord);
                }

                // AliasToBean fills TokenFlexDoubleConsumption by alias. Second-session columns
                // come back null when no second session was joined.
                query.TransformUsing(Transformers.AliasToBean<TokenFlexDoubleConsumption>());

                result = query.List<TokenFlexDoubleConsumption>();
            }

            return result;
        }

        /// <summary>
        /// Builds, but does not run, a correlated subquery. It counts the server usage rows in the
        /// request's range that share the outer row's user and family, under the same server and
        /// user filters as the outer query. Because the outer row itself passes all of these
        /// filters, EXISTS can fail only through the recurrence limit.
        /// </summary>
        public QueryOver<TFlexUsage> GetDoubleConsumptionFromTotalUsagePeriodQuery(
            IList<int> deniedServersIDs,
            TokenFlexDoubleConsumptionRequest request,
            IProjection userProperty,
            IProjection familyProperty)
        {
            TFlexUsage tFlexUsageSumAlias = null;

            // Grouped by User.ID
            PropertyProjection userGroupedProperty = Projections.Group(() => tFlexUsageSumAlias.User.ID);

            // Grouped by Family.ID
            PropertyProjection familyGroupedProperty = Projections.Group(() => tFlexUsageSumAlias.Family.ID);

            // Counts rows per user and family group.
            var usagesCount = Projections.Count(Projections.Constant(1));

            QueryOver<TFlexUsage, TFlexUsage> query = QueryOver.Of<TFlexUsage>(() => tFlexUsageSumAlias)
                .Where(() => tFlexUsageSumAlias.Server != null)
                .Where(() => tFlexUsageSumAlias.UsageDate >= request.StartDateInvariant && tFlexUsageSumAlias.UsageDate <= request.EndDateInvariant)
                .Where(Restrictions.EqProperty(userGroupedProperty, userProperty))
                .Where(Restrictions.EqProperty(familyGroupedProperty, familyProperty));

            // Where Reccurrence
            if (request.ReccurencePercentage > 0)
                query.Where(Restrictions.Le(usagesCount, 100d / request.ReccurencePercentage));

            // Where LS -> Specific/License-Manager
            if (!request.LicenseServersIDs.IsNullOrEmpty())
                query.Where(Restrictions.In(Projections.Property(() => tFlexUsageSumAlias.Server.ID), request.LicenseServersIDs.ToArray()));

            // Where LS NOT IN (LS1, LS2 ,...)
            if (!deniedServersIDs.IsNullOrEmpty())
                query.Where(Restrictions.Not(Restrictions.In(Projections.Property(() => tFlexUsageSumAlias.Server.ID), deniedServersIDs.ToArray())));

            // Where Users
            if (!request.UserIDs.IsNullOrEmpty())
                query.Where(Restrictions.In(Projections.Property(() => tFlexUsageSumAlias.User.ID), request.UserIDs.ToArray()));

            // The select list gives the subquery its group keys and the count that the recurrence
            // limit tests.
            query.SelectList(list => list
                .Select(userGroupedProperty)
                .Select(familyGroupedProperty)
                .Select(usagesCount));

            // Returned as a detached QueryOver. It runs only inside the outer query that embeds
            // it.
            return query;
        }

        /// <summary>
        /// Same scheme as SortUsage. The names ReductionDate, FirstChargeDate and SecondChargeDate
        /// map to the ReductionDateServerTime, FirstChargeDateUTC and SecondChargeDateUTC aliases,
        /// and LicenseServerTimeZone cannot be sorted on.
        /// </summary>
        private void SortDoubleConsumption(IQueryOver<TFlexUsage, TFlexUsage> query, PagingData pagingData)
        {
            TokenFlexDoubleConsumption consumptionAlias = null;

            IQueryOverOrderBuilder<TFlexUsage, TFlexUsage> orderBuilder;
            if (pagingData.Sort != null)
            {
                orderBuilder = null;
                foreach (string sortColumn in pagingData.Sort)
                {
                    switch (sortColumn.Trim())
                    {
                        case nameof(consumptionAlias.UserName):
                            orderBuilder = query.OrderByAlias(() => consumptionAlias.UserName);
                            break;
                        case nameof(consumptionAlias.Email):
                            orderBuilder = query.OrderByAlias(() => consumptionAlias.Email);
                            break;
                        case nameof(consumptionAlias.FirstName):
                            orderBuilder = query.OrderByAlias(() => consumptionAlias.FirstName);
                            break;
                        case nameof(consumptionAlias.LastName):
                            orderBuilder = query.OrderByAlias(() => consumptionAlias.LastName);
                            break;
                        case nameof(consumptionAlias.ProductFamilyName):
                            orderBuilder = query.OrderByAlias(() => consumptionAlias.ProductFamilyName);
                            break;
                        case nameof(consumptionAlias.Tokens):
                            orderBuilder = query.OrderByAlias(() => consumptionAlias.Tokens);
                            break;
                        case nameof(consumptionAlias.TokenRate):
                            orderBuilder = query.OrderByAlias(() => consumptionAlias.TokenRate);
                            break;
                        case nameof(consumptionAlias.Vendor):
                            orderBuilder = query.OrderByAlias(() => consumptionAlias.Vendor);
                            break;
                        case "ReductionDate":
                            orderBuilder = query.OrderByAlias(() => consumptionAlias.ReductionDateServerTime);
                            break;
                        case "FirstChargeDate":
                            orderBuilder = query.OrderByAlias(() => consumptionAlias.FirstChargeDateUTC);
                            break;
                        case "SecondChargeDate":
                            orderBuilder = query.OrderByAlias(() => consumptionAlias.SecondChargeDateUTC);
                            break;
                        case "DeprecatedDate":
                            orderBuilder = query.OrderByAlias(() => consumptionAlias.DateTo);
                            break;
                    }

                    // As in SortUsage, each key's direction is applied right after it is chosen,
                    // and all keys share SortByAscending.
                    if (orderBuilder != null)
                    {
                        if (pagingData.SortByAscending)
                            orderBuilder.Asc();
                        else
                            orderBuilder.Desc();
                    }
                }
            }
        }
    }
}
