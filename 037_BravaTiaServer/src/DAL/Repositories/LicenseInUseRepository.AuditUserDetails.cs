/*
 * Reads license usage history for two purposes. GetByServerPort builds an NHibernate QueryOver
 * that maps each open usage session to a CurrentlyConsumedLicense row, with license, server, user,
 * computer and agent data. It can skip denied servers or narrow the result to one feature, vendor
 * and server. GenerateAuditUserDetailsReport runs raw SQL from GetAuditUsersQuery that returns one
 * row per user: their latest session overlapping a time window. GetWhereClause is shared by that
 * query and by the count query from GetAuditUsersTotalQuery, so both bind the same :start_date and
 * :end_date parameters. SortQuery turns requested sort names into an ORDER BY built only from
 * fixed column aliases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using NHibernate.SqlCommand;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.VO;
using SeltaNo.DbCore;
using SeltaNo.Shared;
using NHibernate.Type;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        /// <summary>
        /// Both parameters are optional. With neither given, every open session on every server is
        /// returned.
        /// </summary>
        public IList<CurrentlyConsumedLicense> GetByServerPort(
            ICollection<int> deniedServersIds = null, ActiveProductsRequest activeProductsRequest = null)
        {
            // These aliases stay null because QueryOver reads them only inside expressions, as
            // names for joined tables. They are never dereferenced when the code runs.
            LicenseInUseHS usage = null;
            License license = null;
            LicenseServer server = null;
            UserHeader user = null;
            Computer computer = null;
            ActiveAgentUser agentUser = null;
            CurrentlyConsumedLicense consumedLicense = null;
            FeatureDescription featureDescription = null;

            // This is a correlated subquery on the outer license alias. Max picks a single
            // Description when several feature descriptions share the license's name, so the
            // projection stays scalar. When none match, ProductName is null.
            var featureDescPerLicense = QueryOver.Of(() => featureDescription)
                .Where(RestrictionsEx.EqProperty(() => featureDescription.Feature, () => license.Name))
                .Select(Projections.Max(() => featureDescription.Description));

            // The computer is matched by hostname against the usage's workstation text, not by a
            // key. Sessions whose workstation has no matching computer still appear, with a null
            // IP.
            var computerJoin = RestrictionsEx.EqProperty(() => computer.Hostname, () => usage.Workstation);

            // An agent user row must match both the session's user and its computer. If either
            // earlier left join found nothing, the agent fields come back null.
            var agentUserJoin = Restrictions.And(
                RestrictionsEx.EqProperty(() => agentUser.User.ID, () => user.ID),
                RestrictionsEx.EqProperty(() => agentUser.Computer.ID, () => computer.ID));

            // The inner joins drop sessions whose license or server row is missing. The user,
            // computer and agent joins are left outer joins. AliasToBean sets properties by the
            // WithAlias names, so those must match CurrentlyConsumedLicense. Idle times and
            // license type are cast to strings in SQL. IsFeatureAccurate is true when
            // FeatureIsAccurate is '1', or when it is '0' and ResolveStatus is '1'. Any other
            // combination, nulls included, yields false.
            var main = QueryOver.Of(() => usage)
                .JoinAlias(() => usage.ParentLicense, () => license)
                .JoinAlias(() => license.ParentServer, () => server)
                .JoinEntityAlias(() => user, RestrictionsEx.EqProperty(() => usage.LicenseUser.ID, () => user.ID), JoinType.LeftOuterJoin)
                .JoinEntityAlias(() => computer, computerJoin, JoinType.LeftOuterJoin)
                .JoinEntityAlias(() => agentUser, agentUserJoin, JoinType.LeftOuterJoin)
                .Select(Projections.Property(() => usage.ID).WithAlias(() => consumedLicense.SessionID),
                    Projections.Property(() => usage.Handle).WithAlias(() => consumedLicense.Handle),
                    Projections.Property(() => usage.Workstation).WithAlias(() => consumedLicense.HostName),
                    Projections.Property(() => usage.StartTime).WithAlias(() => consumedLicense.StartTimeUTC),
                    Projections.Property(() => usage.LmStartTime).WithAlias(() => consumedLicense.LmStartTimeUTC),
                    Projections.Property(() => usage.LingerTime).WithAlias(() => consumedLicense.LingerTime),
                    Projections.Property(() => usage.Borrowed).WithAlias(() => consumedLicense.Borrowed),
                    Projections.Property(() => usage.NumOfLicenses).WithAlias(() => consumedLicense.NumOfLics),
                    Projections.Property(() => usage.Password).WithAlias(() => consumedLicense.Password),
                    Projections.Cast(NHibernateUtil.String, Projections.Property(() => usage.IdleTime)).WithAlias(() => consumedLicense.IdleTime),
                    Projections.Cast(NHibernateUtil.String, Projections.Property(() => usage.CurrentIdleTime)).WithAlias(() => consumedLicense.RecentIdleTime),
                    Projections.Property(() => license.Name).WithAlias(() => consumedLicense.FeatureName),
                    Projections.Property(() => license.Vendor).WithAlias(() => consumedLicense.Vendor),
                    Projections.Property(() => license.Version).WithAlias(() => consumedLicense.Version),
                    Projections.Property(() => license.AdditionalKey).WithAlias(() => consumedLicense.AdditionalKey),
                    Projections.Property(() => license.Quantity).WithAlias(() => consumedLicense.Quantity),
                    Projections.Cast(NHibernateUtil.String, Projections.Property(() => license.LicenseType)).WithAlias(() => consumedLicense.LicenseType),
                    Projections.Property(() => server.ID).WithAlias(() => consumedLicense.LicenseServerId),
                    Projections.Property(() => server.Description).WithAlias(() => consumedLicense.ServerName),
                    Projections.Property(() => server.LmType).WithAlias(() => consumedLicense.LicenseServerType),
                    Projections.Property(() => user.FirstName).WithAlias(() => consumedLicense.FirstName),
                    Projections.Property(() => user.LastName).WithAlias(() => consumedLicense.LastName),
                    Projections.Property(() => user.Email).WithAlias(() => consumedLicense.Email),
                    Projections.Property(() => user.PhoneNumber).WithAlias(() => consumedLicense.PhoneNumber),
                    Projections.Property(() => user.UserName).WithAlias(() => consumedLicense.UserName),
                    Projections.Cast(NHibernateUtil.String, Projections.Property(() => agentUser.UserIdleTime)).WithAlias(() => consumedLicense.UserIdleTime),
                    Projections.Property(() => agentUser.LastHeartbit).WithAlias(() => consumedLicense.AgentUserLastHearbeatUTC),
                    Projections.Property(() => computer.IP).WithAlias(() => consumedLicense.IP),
                    Projections.SubQuery(featureDescPerLicense).WithAlias(() => consumedLicense.ProductName),
                    Projections.Conditional(Restrictions.Or(
                        RestrictionsEx.Eq(() => usage.FeatureIsAccurate, '1'),
                        Restrictions.And(
                            RestrictionsEx.Eq(() => usage.FeatureIsAccurate, '0'),
                            RestrictionsEx.Eq(() => usage.ResolveStatus, '1')
                        )),
                        CharBool.TrueConstant,
                        CharBool.FalseConstant).WithAlias(() => consumedLicense.IsFeatureAccurate),
                    Projections.Entity(() => user).WithAlias(() => consumedLicense.USER))
                .TransformUsing(Transformers.AliasToBean<CurrentlyConsumedLicense>());

            // A null EndTime marks a session that is still open; closed sessions are left out.
            main.Where(RestrictionsEx.IsNull(() => usage.EndTime));

            // A null or empty list applies no server exclusion.
            if (!deniedServersIds.IsNullOrEmpty())
            {
                // Licenses whose parent server id appears in the list are excluded.
                main.WhereNot(RestrictionsEx.InG(() => license.ParentServer.ID, deniedServersIds));
            }

            if (activeProductsRequest != null)
            {
                // All three values must match exactly, so a request narrows the result to one
                // feature and vendor on one server, identified by its description.
                main.And(RestrictionsEx.Eq(() => license.Name, activeProductsRequest.Feature))
                    .And(RestrictionsEx.Eq(() => license.Vendor, activeProductsRequest.Vendor))
                    .And(RestrictionsEx.Eq(() => server.Description, activeProductsRequest.Server));
            }

            // The query is built detached and is bound to a session only inside this callback.
            // List is where it actually runs.
            return PerformOperation(session =>
            {
                return main.GetExecutableQueryOver(session).List<CurrentlyConsumedLicense>();
            });
        }

        /// <summary>
        /// Returns each user's latest session overlapping the request's time window. The total is
        /// set only when paging is requested, and it counts distinct users over the whole window,
        /// not just the returned page.
        /// </summary>
        public IList<UserAuditDetails> GenerateAuditUserDetailsReport(LicenseAuditRequest request, out int total, List<int> deniedServersIds)
        {
            // The request is read for its time window and paging before any session is opened.
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            IList<UserAuditDetails> users = null;

            // -1 tells the caller that no count was computed, which happens when Paging is null.
            total = -1;

            // The session and transaction are disposed when these blocks end, so the result list
            // is fully loaded before the session closes.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true, 120, null))
            {
                using (session.BeginTransaction())
                {
                    // A null Paging still yields a valid query, just with no ORDER BY.
                    ISQLQuery query = session.CreateSQLQuery(GetAuditUsersQuery(request.Paging ));

                    // Both named parameters must be bound because the shared WHERE clause uses
                    // each of them. :start_date appears twice and is bound once.
                    query.SetDateTime("start_date", request.StartTimeUTC);
                    query.SetDateTime("end_date", request.EndTimeUTC);
                    
                    if (request.Paging != null)
                    {
                        // The count runs as its own query, so the total does not depend on which
                        // page is requested.
                        ISQLQuery countQuery = session.CreateSQLQuery(GetAuditUsersTotalQuery());

                        countQuery.SetDateTime("start_date", request.StartTimeUTC);
                        countQuery.SetDateTime("end_date", request.EndTimeUTC);

                        var _total = countQuery.UniqueResult();

                        total = Convert.ToInt32(_total);

                        // A value of -1 in either field returns every row. Otherwise, StartRecord
                        // 20 with NumOfRecord 10 returns rows 21–30 of the sorted result.
                        if (request.Paging.StartRecord != -1 && request.Paging.NumOfRecord != -1)
                        {
                            query.SetFirstResult(request.Paging.StartRecord);
                            query.SetMaxResults(request.Paging.NumOfRecord);
                        }
                    }

                    // Each scalar name must equal a column alias in the SQL and a UserAuditDetails
                    // property. Any name that doesn't match leaves that property unset or fails
                    // the mapping.
                    query.AddScalar("UserID", NHibernateUtil.Int32);
                    query.AddScalar("UserName", NHibernateUtil.String);
                    query.AddScalar("FirstName", NHibernateUtil.String);
                    query.AddScalar("LastName", NHibernateUtil.String);
                    query.AddScalar("FeatureName", NHibernateUtil.String);
                    query.AddScalar("VendorName", NHibernateUtil.String);
                    query.AddScalar("ServerName", NHibernateUtil.String);
                    query.AddScalar("StartTimeUTC", NHibernateUtil.DateTime);
                    query.AddScalar("EndTimeUTC", NHibernateUtil.DateTime);
                    query.AddScalar("EndTimeCandidateUTC", NHibernateUtil.DateTime);

                    // The transformer builds one UserAuditDetails per row, setting properties from
                    // the scalar aliases.
                    query.SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(UserAuditDetails)));

                    users = query.List<UserAuditDetails>();
                }
            }
            return users;
        }
        
        /// <summary>
        /// The innermost subquery finds, for each user, the latest START_TIME_UTC among sessions
        /// overlapping the window. The middle subquery takes the highest ID among that user's rows
        /// with that start time, which breaks ties when several sessions start at the same instant.
        /// The outer query joins that single row to its license, server and user. Sorting comes
        /// last because ORDER BY must end the statement.
        /// </summary>
        private string GetAuditUsersQuery(PagingData data)
        {
            string sorting = SortQuery(data);
            return $@"SELECT
	                mainuseral1_.ID as UserID, mainuseral1_.USER_NAME as UserName, mainuseral1_.FIRST_NAME as FirstName, mainuseral1_.LAST_NAME as LastName, 
	                hs.START_TIME_UTC as StartTimeUTC, hs.END_TIME_UTC as EndTimeUTC, hs.END_TIME_CANDIDATE as EndTimeCandidateUTC,
	                mainlicens2_.NAME as FeatureName, mainlicens2_.VENDOR as VendorName, 
	                mainlicens3_.DESCRIPTION as ServerName
                FROM {Tables.JALDEREN_USED_LICENSES_HS} hs 
                inner join {Tables.JALDEREN_LICENSE_INVENTORY} mainlicens2_ on hs.LICENSE_ID=mainlicens2_.ID 
                inner join {Tables.JALDEREN_LICENSE_SERVERS} mainlicens3_ on mainlicens2_.LICENSE_SERVER_ID=mainlicens3_.ID 
                inner join {Tables.JALDEREN_USERS} mainuseral1_ on hs.USER_ID=mainuseral1_.ID 
                inner join (
                    SELECT hs_1.USER_ID, max(ID) ID FROM {Tables.JALDEREN_USED_LICENSES_HS} hs_1
                    inner join (
		                SELECT USER_ID, max(START_TIME_UTC) START_TIME_UTC 
		                FROM {Tables.JALDEREN_USED_LICENSES_HS} 
                        WHERE 
		                {GetWhereClause()}
                        group by USER_ID
	                ) as user_maxdate on hs_1.USER_ID = user_maxdate.USER_ID and hs_1.START_TIME_UTC = user_maxdate.START_TIME_UTC
                    group by hs_1.USER_ID
                ) as user_maxid on hs.ID = user_maxid.ID and user_maxid.USER_ID = hs.USER_ID
                 { sorting } 
                ";
        }

        /// <summary>
        /// Counts distinct USER_ID values in the history table under the same window filter. No
        /// joins are applied here.
        /// </summary>
        private string GetAuditUsersTotalQuery()
        {
            return $@"
                SELECT COUNT(DISTINCT USER_ID)  FROM {Tables.JALDEREN_USED_LICENSES_HS}
                WHERE 
                {GetWhereClause()}
            ";
        }

        /// <summary>
        /// This is an overlap test: a session starts by end_date and ends on or after start_date. A
        /// session with no END_TIME_UTC uses END_TIME_CANDIDATE instead and counts as still running
        /// when that is also null. For a 10:00–12:00 window: 09:00–10:30 matches, 08:00–09:30 does
        /// not, and an 11:00 start with no end times matches.
        /// </summary>
        private string GetWhereClause()
        {
            return @"START_TIME_UTC <= :end_date
                            AND 
                            (
	                            END_TIME_UTC >= :start_date
                                OR
                                (END_TIME_UTC is null AND (END_TIME_CANDIDATE >= :start_date OR END_TIME_CANDIDATE IS NULL))
                            )";
        }

        /// <summary>
        /// Only the eight recognised names map to aliases. Matching is case-insensitive and ignores
        /// surrounding spaces. Unknown names are skipped, so only fixed alias strings are written
        /// into the SQL.
        /// </summary>
        private string SortQuery(PagingData pagingData)
        {
            string sortByQuery = "";

            var sortList = new List<string>();

            // A null paging object or a null sort list yields an empty string and leaves the query
            // unsorted.
            if (pagingData?.Sort != null)
            {
                foreach (var sortColumn in pagingData.Sort)
                {
                    switch (sortColumn.Trim().ToLower())
                    {
                        case "username":
                            sortList.Add("UserName");
                            break;
                        case "firstname":
                            sortList.Add("FirstName");
                            break;
                        case "lastname":
                            sortList.Add("LastName");
                            break;
                        case "feature_name":
                            sortList.Add("FeatureName");
                            break;
                        case "server_name":
                            sortList.Add("ServerName");
                            break;
                        case "vendor":
                            sortList.Add("VendorName");
                            break;
                        case "start_time":
                            sortList.Add("StartTimeUTC");
                            break;
                        case "end_time":
                            sortList.Add("EndTimeUTC");
                            break;
                        default:
                            break;
                    }
                }
                
                // When every requested name was unknown the list stays empty and no ORDER BY is
                // added.
                if (sortList.IsNullOrEmpty() == false)
                {
                    // One direction applies to all columns, and anything other than "asc",
                    // including null, means DESC. For example, Sort ["lastname", " USERNAME ",
                    // "bogus"] with Direction "Asc" gives "ORDER BY LastName ASC, UserName ASC".
                    var direction = pagingData.Direction?.Trim().ToLower() == "asc" ? "ASC" : "DESC";
                    sortByQuery = "ORDER BY " + string.Join(", ", sortList.Select( s => s + " " + direction).ToList());
                }
            }

            return sortByQuery;
        }

    }
}
