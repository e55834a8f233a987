/*
 * Reads denial records for charts and classification through NHibernate, and each public method
 * opens its own session for the repository's customer and disposes it before returning.
 * GetByAttributes builds a Criteria query from the filters in a DenialChartRequest. GetGroupByHour
 * and GetByGroup assemble HQL text and hand it to shared helpers that supply the where clause and
 * bind its parameters. GetByGroup2 and GetByGroup3 chain helper queries instead, and GetByGroup3
 * groups the rows in memory. When the request names no features, every chart path falls back to a
 * statistics-based feature filter, while GetNotClassified and GetDenialSeriesComponentsById serve
 * classification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using SeltaNo.DbCore;
using SeltaNo.Shared;
using LicenseServer = BravaTia.Server.DAL.Domain.LicenseServer;
using NHibernate.Transform;
using Projections = NHibernate.Criterion.Projections;
using System.Threading.Tasks;
using SeltaNo.DbCore.HqlLayer;
using BravaTia.Server.DAL;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class DenialRepository : RepositoryBase<Denial, int?>
    {
        /// <summary>
        /// Returns full Denial entities that satisfy every filter set on the request; each optional
        /// filter is added only when its value is present, and the criteria combine all added
        /// restrictions with AND. A null or empty deniedServersIds adds no server exclusion.
        /// </summary>
        public IList<Denial> GetByAttributes(DenialChartRequest request, List<int> deniedServersIds = null)
        {
            // A null request fails here, before any session is opened.
            if (request == null) throw new ArgumentNullException("request");

            IList<Denial> list = null;            
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (var tx = session.BeginTransaction())
                {
                    // The "licServer" alias joins the license server so later restrictions can use
                    // its Enabled and Description; the "denial" alias is what the feature subquery
                    // projections below refer to.
                    var criteria = session.CreateCriteria(typeof(Denial), "denial").CreateAlias("LicenseServer", "licServer");
                    // Denials whose license server has Enabled equal to the character '2' are
                    // excluded on every call, whatever the other filters are.
                    criteria.Add(Restrictions.Not(Restrictions.Eq("licServer.Enabled", '2')));
                         
                    if (!request.Workstations.IsNullOrEmpty())
                    {
                        var wsDisjunction = new Disjunction();
                        foreach (var ws in request.Workstations)
                        {
                            // Workstation patterns use * as the wildcard and are turned into SQL
                            // LIKE patterns, so "LAB*" becomes "LAB%" and matches "LAB-07"; the
                            // patterns are OR'd, so matching any one of them is enough.
                            var workstation = ws.Replace("*", "%");
                            wsDisjunction.Add(Restrictions.Like("WorkstationName", workstation));
                        }

                        criteria.Add(wsDisjunction);
                    }

                    // The time bounds are inclusive (Ge and Le), and either one may be given
                    // without the other.
                    if (request.StartTimeUTC != null)
                    {
                        criteria.Add(Restrictions.Ge("ActionTimeUtc", request.StartTimeUTC));
                    }

                    if (request.EndTimeUTC != null)
                    {
                        criteria.Add(Restrictions.Le("ActionTimeUtc", request.EndTimeUTC));
                    }

                    if (request.GetTrueDenialsOnly)
                    {
                        // A null Status is accepted alongside TrueDenial, so denials not yet
                        // classified still count as true denials here.
                        var disjunction = new Disjunction();
                        disjunction.Add(Restrictions.Eq("Status", DenialStatus.TrueDenial));
                        disjunction.Add(Restrictions.IsNull("Status"));
                        criteria.Add(disjunction);
                    }

                    if (request.DenialCategories != null && request.DenialCategories.Count > 0)
                    {
                        criteria.Add(Restrictions.In("DenialCategory", request.DenialCategories));
                    }

                    if (!string.IsNullOrWhiteSpace(request.SearchByError))
                    {
                        // MatchMode.Anywhere wraps the text in wildcards, so "timeout" matches any
                        // error message that contains it.
                        criteria.Add(Restrictions.Like("DenialErrorMsg", request.SearchByError, MatchMode.Anywhere));
                    }


                    // With no explicit features, the outer row's feature name, server description
                    // and vendor are passed as projections to
                    // GetExistsFeaturesNotInStatisticsQuery together with request.ServerName, and
                    // a denial is kept only when that detached query returns no row.
                    if (request.Features.IsNullOrEmpty())
                    {
                        // Filter by only features that are in the statistics list. (Filter within the db)
                        var featureprojections = Projections.Property("denial.FeatureName");
                        var serverProjections = Projections.Property("licServer.Description");
                        var vendorProjections = Projections.Property("denial.Vendor");

                        var featureCheckCriteria = Subqueries.NotExists(GetExistsFeaturesNotInStatisticsQuery(featureprojections, serverProjections, vendorProjections, request.ServerName).DetachedCriteria);

                        criteria.Add(featureCheckCriteria);
                    }
                    else // There was a check box selected from the UI.
                    {

                        // Each selected feature becomes (FeatureName = x AND optional server AND
                        // optional vendor), and these are OR'd; for example {A, srv1, ""} and {B,
                        // "", ""} keep feature A on srv1 from any vendor, or feature B on any
                        // server.
                        var featuresDisjunction = new Disjunction();
                        foreach (var feature in request.Features)
                        {
                            var featureServerVendorConjuntion = new Conjunction();
                            featureServerVendorConjuntion.Add(Restrictions.Eq("FeatureName", feature.Feature));
                            if (!string.IsNullOrWhiteSpace(feature.Server))
                            {
                                featureServerVendorConjuntion.Add(Restrictions.Eq("licServer.Description", feature.Server));
                            }
                            if (!string.IsNullOrWhiteSpace(feature.Vendor))
                            {
                                featureServerVendorConjuntion.Add(Restrictions.Eq("Vendor", feature.Vendor));
                            }

                            featuresDisjunction.Add(featureServerVendorConjuntion);
                        }
                        criteria.Add(featuresDisjunction);
                    }

                    // Server, vendor, license type and additional key filters apply only when no
                    // features were given; with features, the per-feature server and vendor pairs
                    // above take their place.
                    if (request.Features.IsNullOrEmpty())
                    {
                        if (!string.IsNullOrWhiteSpace(request.ServerName))
                        {
                            criteria.Add(Restrictions.Eq("licServer.Description", request.ServerName));
                        }
                        if (!string.IsNullOrWhiteSpace(request.Vendor))
                        {
                            criteria.Add(Restrictions.Eq("Vendor", request.Vendor));
                        }

                        if (!request.LicenseTypes.IsNullOrEmpty())
                        {
                            criteria.Add(Restrictions.In("LicenseType", request.LicenseTypes));
                        }

                        if (!request.AdditionalKey.IsNullOrEmpty())
                        {
                            criteria.Add(Restrictions.Eq("AdditionalKey", request.AdditionalKey));
                        }
                    }

                    if (request.UserNames != null && request.UserNames.Count > 0)
                    {
                        // CreateCriteria on an association joins it with an inner join by default,
                        // so once user names are given, denials without a DenialUser drop out; the
                        // group filter below behaves the same way.
                        var criterForUserNames = criteria.CreateCriteria("DenialUser");
                        criterForUserNames.Add(Restrictions.In("UserName", request.UserNames.ToArray()));
                    }

                    if (request.GroupIDS != null && request.GroupIDS.Count > 0)
                    {
                        var criterForGroupsID = criteria.CreateCriteria("DenialUserGroup");
                        criterForGroupsID.Add(Restrictions.In("ID", request.GroupIDS.ToArray()));
                    }

                    if (deniedServersIds != null && deniedServersIds.Count > 0)
                    {
                        // Excluded servers are compared by identifier against the LicenseServer
                        // association.
                        criteria.Add(Restrictions.Not(Restrictions.In("LicenseServer", deniedServersIds)));
                    }
                    
                    list = criteria.List<Denial>();
                }
            }
            return list;
        }


        /// <summary>
        /// Returns status-less denials whose action time is more than historyCheckInterval minutes
        /// before the current UTC time; with 30 at 12:00 only rows before 11:30 qualify. Sorting by
        /// feature, user, workstation and then time keeps each run of the same feature, user and
        /// workstation together in time order, and Take caps the batch at maxRecords, 10000 by
        /// default.
        /// </summary>
        public IList<Denial> GetNotClassified(int historyCheckInterval, int maxRecords = 10000)
        {

            IList<Denial> denials = null;
            using (var session = SessionProducer.Instance.OpenSession(_customerName, false))
            {
                denials = session.QueryOver<Denial>()
                    .Where(d => d.Status == null && d.ActionTimeUtc < DateTime.UtcNow.AddMinutes(-historyCheckInterval))
                    .OrderBy(o => o.FeatureName).Asc
                    .ThenBy(o => o.DenialUser.ID).Asc
                    .ThenBy(o => o.WorkstationName).Asc
                    .ThenBy(o => o.ActionTimeUtc).Asc
                    .Take(maxRecords)
                    .List<Denial>();
            }
            return denials;

        }

        /// <summary>
        /// Returns the other denials in the same series as the given one; the result stays null
        /// when no denial has that id or its Status has no value, so callers must tell null apart
        /// from an empty list.
        /// </summary>
        public IList<Denial> GetDenialSeriesComponentsById(int id)
        {
            IList<Denial> denials = null;
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (var tx = session.BeginTransaction())
                {
                    var denial = session.Get<Denial>(id);
                    if (denial != null)
                    {
                        if (denial.Status.HasValue)
                        {
                            denials = DenialsSeriesComponentsQuery(session, denial).List();
                        }

                    }
                }
            }
            return denials;
        }

        /// <summary>
        /// Only builds the query; the caller runs it with List. The DenialID check leaves the
        /// starting denial out of its own series.
        /// </summary>
        private IQueryOver<Denial, Denial> DenialsSeriesComponentsQuery(ISession session, Denial denial)
        {
            return session.QueryOver<Denial>().Where(d => d.SeriesNo == denial.SeriesNo && d.DenialID != denial.DenialID);
        }



        /// <summary>
        /// Sums NumOfLicenses per DenialHourDateUTC, ascending by hour, building each row through
        /// select new DenialsGroupByDate(sum, hour). GetGroupByWhereClause writes the where text
        /// and CreateGroupByQuery binds its parameters from the same request and server ids, so the
        /// two helpers must agree on parameter names.
        /// </summary>
        public IList<DenialsGroupByDate> GetGroupByHour(DenialChartRequest request, List<int> deniedServersIds)
        {
            IList<DenialsGroupByDate> denials = null;
            var hqlBuilder = new StringBuilder();
            hqlBuilder.Append("select new DenialsGroupByDate(sum(");
            var groupByClause = " GROUP BY d.DenialHourDateUTC";
            hqlBuilder.Append("d.NumOfLicenses), d.DenialHourDateUTC");
            hqlBuilder.Append(" ) from Denial d ");
            hqlBuilder.Append("inner join d.LicenseServer s");

            var whereClause = GetGroupByWhereClause(request, deniedServersIds);
            hqlBuilder.Append(whereClause);
            hqlBuilder.Append(groupByClause);
            hqlBuilder.Append(" ORDER BY d.DenialHourDateUTC");

            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (session.BeginTransaction())
                {
                    var query = session.CreateQuery(hqlBuilder.ToString());
                    CreateGroupByQuery(query, request, deniedServersIds);
                    denials = query.List<DenialsGroupByDate>();
                }
            }
            return denials;
        }

        public async Task<IList<DenialsGroupBy>> GetByGroup(DenialChartRequest request, List<int> deniedServersIds)
        {
            if (request == null) throw new ArgumentNullException("request");

            IList<DenialsGroupBy> list = new List<DenialsGroupBy>();            
            var hqlBuilder = new StringBuilder();
            hqlBuilder.Append("select new DenialsGroupBy(sum(");
            var groupByClause = " GROUP BY {0}";
            var groupBy = string.Empty;
            var selectClause = "d.NumOfLicenses), {0}";

            // The trimmed GroupBy name picks the HQL path used both in the select and the GROUP
            // BY; the match is case-sensitive, so "vendor" matches none of these cases.
            switch (request.GroupBy.Trim())
            {
                case "User":
                    groupBy = "d.DenialUser.UserName";
                    break;
                case "Workstation":
                    groupBy = "d.WorkstationName";
                    break;
                case "Server":
                    groupBy = "d.LicenseServer.Description";
                    break;
                case "Vendor":
                    groupBy = "d.Vendor";
                    break;
                case "Feature":
                    groupBy = "d.FeatureName";
                    break;
                case "Group":
                    groupBy = "d.DenialUserGroup.GroupName";
                    break;
                case "Hour":
                    groupBy = "d.DenialHourDateUTC";
                    break;
                case "Week":
                    groupBy = "d.DenialWeekDateUTC";
                    break;
                case "Month":
                    groupBy = "d.DenialMonthDateUTC";
                    break;
                case "HourInDay":
                    groupBy = "d.DenialHourInDayUTC";
                    break;
            }

            // For "Vendor" the text grows to "select new DenialsGroupBy(sum(d.NumOfLicenses),
            // d.Vendor ) from Denial d  inner join d.LicenseServer s", followed by the where
            // clause and " GROUP BY d.Vendor".
            hqlBuilder.AppendFormat(selectClause, groupBy);
            hqlBuilder.Append(" ) from Denial d ");
            hqlBuilder.Append(" inner join d.LicenseServer s ");
            var whereClause = GetGroupByWhereClause(request, deniedServersIds);
            hqlBuilder.Append(whereClause);
            hqlBuilder.AppendFormat(groupByClause, groupBy);
            // Only when paging is set, with neither StartRecord nor NumOfRecord at -1, are groups
            // ordered by row count descending and then by key, so pages come out in a fixed top-N
            // order; without paging no ORDER BY is added.
            if (request.BaseInfo.PagingData != null && request.BaseInfo.PagingData.StartRecord!= -1 && request.BaseInfo.PagingData.NumOfRecord!=-1)
            {
                hqlBuilder.AppendFormat(" ORDER BY COUNT({0}) DESC, {0}", groupBy);
            }
            
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (session.BeginTransaction())
                {
                    var query = session.CreateQuery(hqlBuilder.ToString());
                    CreateGroupByQuery(query, request, deniedServersIds);
                    // The same paging test as above applies the offset and limit; StartRecord 20
                    // with NumOfRecord 10 returns the 21st to 30th groups.
                    if (request.BaseInfo.PagingData != null && request.BaseInfo.PagingData.StartRecord != -1 && request.BaseInfo.PagingData.NumOfRecord != -1)
                    {
                        query.SetFirstResult(request.BaseInfo.PagingData.StartRecord);
                        query.SetMaxResults(request.BaseInfo.PagingData.NumOfRecord);
                    }

                    // The await sits inside both using blocks, so the session and transaction stay
                    // open until the rows have been read.
                    list = await query.ListAsync<DenialsGroupBy>();
                }
            }
            return list;
        }

        /// <summary>
        /// Starts from the base query without the denied servers, adds the statistics feature
        /// filter only when no features were chosen, then the request's where clause and the
        /// grouping; each helper's return value is reassigned so later steps build on earlier ones.
        /// </summary>
        public async Task<IList<DenialsGroupBy>> GetByGroup2(DenialChartRequest request, List<int> deniedServerIds)
        {
            IList<DenialsGroupBy> list = new List<DenialsGroupBy>();
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (session.BeginTransaction())
                {
                    var denialQuery = GetDenialsBasicQuery(session, deniedServerIds);

                    if (request.Features.IsNullOrEmpty())
                    {
                        // No specific features/vendors/servers were deselected. In this case we filter out the features that 
                        // are not in the statistic list. 
                        denialQuery = GetDenialsOfFeaturesInStatisticsQuery(session, denialQuery);
                    }

                    denialQuery = GetWhereClause(request, denialQuery);

                    list = await GetDenialByGroupQuery(denialQuery, request, session).ToListAsync<DenialsGroupBy>();

                    // The database order is replaced in memory: time groupings sort by DateName,
                    // all others by Name.
                    if (IsOrderByDate(request))
                    {
                        list = list.OrderBy(dg => dg.DateName).ToList();
                    }
                    else
                    {
                        list = list.OrderBy(dg => dg.Name).ToList();
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// True only for Hour, Week and Month; HourInDay and every other grouping sort by Name
        /// instead.
        /// </summary>
        private bool IsOrderByDate(DenialChartRequest request)
        {
            var isPerTime = false;
            switch (request.GroupBy.Trim())
            {
                case "Hour":
                    isPerTime = true;
                    break;
                case "Week":
                    isPerTime = true;
                    break;
                case "Month":
                    isPerTime = true;
                    break;
            }

            return isPerTime;
        }

        /// <summary>
        /// Loads every matching denial as a flat GroupableDenial row, applies the statistics
        /// feature filter in memory when no features were chosen, and lets GroupDenials build the
        /// DenialsGroupBy results, so memory use grows with the number of matching denials.
        /// </summary>
        public IList<DenialsGroupBy> GetByGroup3(DenialChartRequest request, List<int> deniedServerIds)
        {
            IList<DenialsGroupBy> list = new List<DenialsGroupBy>();
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (session.BeginTransaction())
                {
                    LicenseServerRepository.GetDeniedServerBasicQuery(deniedServerIds, session);
                    var denialQuery = GetDenialsBasicQuery(session, deniedServerIds);
                    // The where clause is applied in the query, before ToList, so only filtered
                    // rows are loaded.
                    denialQuery = GetWhereClause(request, denialQuery);
                    //Since there isnt a simple sql way to get grouped data we have to first retrieve a 
                    //list containing all our denials (That will be shown).

                    //Then we will make a reduction on all denials with the same (groupby) information and 
                    //concot that group into a new DenialsGroupBy object.
                    var tmp = denialQuery.Select(d => new GroupableDenial
                    {
                        DenialHourDateUTC = d.DenialHourDateUTC,
                        DenialHourInDayUTC = d.DenialHourInDayUTC,
                        DenialMonthDateUTC = d.DenialMonthDateUTC,
                        DenialWeekDateUTC = d.DenialWeekDateUTC,
                        FeatureName = d.FeatureName,
                        LicenseServerDescription = d.LicenseServer.Description,
                        LicenseServerID = d.LicenseServer.ID,
                        NumOfLicenses = d.NumOfLicenses,
                        UserGroupName = d.DenialUserGroup.GroupName,
                        Vendor = d.Vendor,
                        WorkstationName = d.WorkstationName,
                        UserName = d.DenialUser.UserName
                    }).ToList();

                    //Remove denials to show the same as GetByAttribtes along with the filters specified in the UI
                    if (request.Features.IsNullOrEmpty())
                    {
                        tmp = FilterDenialsToShow(session, tmp);
                    }

                    //Group the denials if possible. 
                    list = GroupDenials(tmp, request);
                }
            }
            return list;
        }

        /// <summary>
        /// Describes a select over License rows that carries the parent server, vendor and name
        /// columns, and passes that same column list in two argument positions of Hql.Select.
        /// </summary>
        public static HqlSelect BuildShowUniqueFeature()
        {
            var licenseTable = Hql.Table<License>();
            var nameColumn = licenseTable.Column(item => item.Name);
            var showInStatisticsColumn = licenseTable.Column(item => item.ShowInStatistics);
            var vendorColumn = licenseTable.Column(item => item.Vendor);
            var parentServerColumn = licenseTable.Column(item => item.ParentServer);
            licenseTable.Column(item => item.ParentServer.ID);

            IEnumerable<IHqlItem> columns = new List<IHqlItem> { parentServerColumn, vendorColumn, nameColumn };

            // Only licenses whose ShowInStatistics equals "T" and whose DateToUTC is null are
            // included.
            var whereClause = Hql.And(
                Hql.Equal(showInStatisticsColumn, Hql.Constant("T")),
                Hql.IsNull(licenseTable.Column(item => item.DateToUTC)));

            return Hql.Select(licenseTable, columns, null, whereClause, null, columns, null, false, null);
        }
    }
}
