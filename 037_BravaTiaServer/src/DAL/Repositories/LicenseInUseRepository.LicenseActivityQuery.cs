/*
 * Builds and runs the SQL behind license-activity reports for a customer database, plus several
 * standalone usage statistics. A caller's sort key is turned into a result column alias, and
 * UpdateLicenseActivityQuery finishes an already written native query by registering result
 * columns, paging and parameter values according to the request type. The remaining methods each
 * open their own session through SessionProducer for CustomerName, run one query or a short run of
 * statements, and return a count, a duration, a license sum or a list of warnings.
 * GetTotalUsageTime2 stages rows in a shared temporary table under a per-call key and deletes them
 * before it returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Mappings;
using BravaTia.Server.VO;
using NHibernate.Transform;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;


namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        /// <summary>
        /// Maps a client sort key to the column alias used when ordering activity rows. The key is
        /// trimmed and lower-cased first, so " User_Name " and "user_name" both give "UserName".
        /// sort must not be null, because Trim is called on it directly.
        /// </summary>
        private string AnalyzeSortLicenseActivityPerPage(string sort)
        {
            string sortField = "";

            // Each case returns one alias. Adding a sortable column means adding a case here that
            // matches the alias the SQL produces.
            switch (sort.Trim().ToLower())
            {
                case "user_name":
                    sortField = "UserName";
                    break;
                case "host_name":
                    sortField = "HOSTNAME";
                    break;
                case "ip":
                    sortField = "IP";
                    break;
                case "start_time":
                    sortField = "StartTimeUTC";
                    break;
                case "end_time":
                    sortField = "EndTimeUTC";
                    break;
                case "vendor":
                    sortField = "VENDOR";
                    break;
                case "server":
                    sortField = "ServerDescription";
                    break;
                case "feature":
                    sortField = "FeatureName";
                    break;
                case "product":
                    sortField = "ProductName";
                    break;
                case "project":
                    sortField = "ProjectName";
                    break;
                case "group":
                    sortField = "GroupName";
                    break;
                case "idle_time":
                    sortField = "IdleTime";
                    break;
                case "version":
                    sortField = "FeatureVersion";
                    break;
                case "license_no":
                    sortField = "NUM_OF_LICENSES";
                    break;
                case "first_name":
                    sortField = "FirstName";
                    break;
                case "last_name":
                    sortField = "LastName";
                    break;
                case "email":
                    sortField = "Email";
                    break;
                case "host_ids":
                    sortField = "HostId";
                    break;
                case "usagetime_filter":
                    sortField = "FilterUsageTime";
                    break;
                case "usagetime":
                    sortField = "UsageTime";
                    break;
                case "token_usagetime_filter":
                    sortField = "TokenFilterUsageTime";
                    break;
                case "token_usagetime":
                    sortField = "TokenUsageTime";
                    break;
                case "group_column":
                    sortField = "GroupByField";
                    break;
                case "license_type":
                    sortField = "LicenseType";
                    break;
                case "additional_key":
                    sortField = "AdditionalKey";
                    break;
                case "borrowed":
                    sortField = "Borrowed";
                    break;
                case "password":
                    sortField = "Password";
                    break;
                case "usage_session_id":
                    sortField = "ID";
                    break;
                case "source":
                    sortField = "Source";
                    break;
                // An unknown or empty key falls back to start time, so a bad sort value still
                // gives rows ordered by StartTimeUTC.
                default:
                    sortField = "StartTimeUTC";
                    break;
            }

            return sortField;
        }

        /// <summary>
        /// Completes a native query built elsewhere. It declares which columns come back and their
        /// NHibernate types, maps rows onto the response class for requestType, applies paging, and
        /// binds every named parameter the request supplies. The SQL text must declare each
        /// parameter bound here under the same conditions, because NHibernate rejects binding a
        /// name the query does not contain.
        /// </summary>
        private void UpdateLicenseActivityQuery(ISQLQuery query,
            List<int> deniedServersIds,
            UserUsageRequest request,
            LicenseActivityRequestType requestType,
            Dictionary<string, string> columnsPermissions = null)
        {
            // pagingData may be null. In that case, or when either value is -1, no paging is
            // applied and all rows are returned.
            var pagingData = request.BaseInfo.PagingData;
            // True only when the request lists neither features nor products. Vendor, license type
            // and server filters are bound only in that case.
            var _hasServerFeatureFilter = request.Features.IsNullOrEmpty() && request.Products.IsNullOrEmpty();

            // Normal returns one row per usage session with full detail and
            // LicenseActivityResponse as the row type.
            if (requestType == LicenseActivityRequestType.Normal)
            {
                AddScalarByResourcePermission(query, columnsPermissions, "UserName", NHibernateUtil.String, "user_name");
                AddScalarByResourcePermission(query, columnsPermissions, "FirstName", NHibernateUtil.String, "first_name");
                AddScalarByResourcePermission(query, columnsPermissions, "LastName", NHibernateUtil.String, "last_name");
                AddScalarByResourcePermission(query, columnsPermissions, "Email", NHibernateUtil.String, "email");
                AddScalarByResourcePermission(query, columnsPermissions, "Hostname", NHibernateUtil.String, "hostname");
                AddScalarByResourcePermission(query, columnsPermissions, "HostId", NHibernateUtil.String, "host_ids");
                AddScalarByResourcePermission(query, columnsPermissions, "IP", NHibernateUtil.String, "ip");

                // These scalars are always registered, while the seven user and host columns above
                // go through AddScalarByResourcePermission with columnsPermissions and their
                // permission key.
                query.AddScalar("ID", NHibernateUtil.Int32);
                query.AddScalar("FeatureName", NHibernateUtil.String);
                query.AddScalar("FeatureVersion", NHibernateUtil.String);
                query.AddScalar("ProductName", NHibernateUtil.String);
                query.AddScalar("ServerDescription", NHibernateUtil.String);

                query.AddScalar("Vendor", NHibernateUtil.String);
                query.AddScalar("ProjectName", NHibernateUtil.String);
                query.AddScalar("GroupName", NHibernateUtil.String);

                query.AddScalar("StartTimeUTC", NHibernateUtil.DateTime);
                query.AddScalar("EndTimeUTC", NHibernateUtil.DateTime);

                query.AddScalar("IdleTime", NHibernateUtil.String);
                query.AddScalar("LicenseType", NHibernateUtil.String);

                query.AddScalar("AdditionalKey", NHibernateUtil.String);
                query.AddScalar("Borrowed", NHibernateUtil.Int32);
                query.AddScalar("IsFeatureAccurate", NHibernateUtil.Character);
                query.AddScalar("Source", NHibernateUtil.String);

                query.AddScalar("UsageTime", NHibernateUtil.Double);
                query.AddScalar("FilterUsageTime", NHibernateUtil.Double);
                query.AddScalar("TokenUsageTime", NHibernateUtil.Double);
                query.AddScalar("TokenFilterUsageTime", NHibernateUtil.Double);
                query.AddScalar("NumberOfLicenses", NHibernateUtil.Int32);

                // Example: StartRecord 40 and NumOfRecord 20 return rows 41 to 60 of the ordered
                // result.
                if (pagingData != null && pagingData.StartRecord != -1 && pagingData.NumOfRecord != -1)
                {
                    query.SetFirstResult(pagingData.StartRecord);
                    query.SetMaxResults(pagingData.NumOfRecord);
                }

                // AliasToBeanResultTransformer sets properties by column alias, so each scalar
                // name above must match a property of LicenseActivityResponse exactly.
                query.SetResultTransformer(new AliasToBeanResultTransformer(typeof(LicenseActivityResponse)));
            }
            else if (requestType == LicenseActivityRequestType.Duration)
            {
                // Duration returns only the four summed usage-time columns, with no paging, as a
                // LicenseActivityTotalDurationResponse.
                query.AddScalar("UsageTime", NHibernateUtil.Double);
                query.AddScalar("FilterUsageTime", NHibernateUtil.Double);
                query.AddScalar("TokenUsageTime", NHibernateUtil.Double);
                query.AddScalar("TokenFilterUsageTime", NHibernateUtil.Double);

                query.SetResultTransformer(new AliasToBeanResultTransformer(typeof(LicenseActivityTotalDurationResponse)));
            }
            else if (requestType == LicenseActivityRequestType.DurationByGroup)
            {
                // DurationByGroup adds the grouping value in GroupByField, returns one row per
                // group and supports the same paging as Normal.
                query.AddScalar("GroupByField", NHibernateUtil.String);
                query.AddScalar("UsageTime", NHibernateUtil.Double);
                query.AddScalar("FilterUsageTime", NHibernateUtil.Double);
                query.AddScalar("TokenUsageTime", NHibernateUtil.Double);
                query.AddScalar("TokenFilterUsageTime", NHibernateUtil.Double);

                if (pagingData != null && pagingData.StartRecord != -1 && pagingData.NumOfRecord != -1)
                {
                    query.SetFirstResult(pagingData.StartRecord);
                    query.SetMaxResults(pagingData.NumOfRecord);
                }

                query.SetResultTransformer(new AliasToBeanResultTransformer(typeof(LicenseActivityByGroupResponse)));
            }

            //Range
            query.SetDateTime("starttime", request.StartTimeUTC);
            query.SetDateTime("endtime", request.EndTimeUTC);

            // CountDurationByGroup also binds the current-time parameters, although no scalars or
            // transformer are set for it in this method.
            if (requestType == LicenseActivityRequestType.DurationByGroup ||
               requestType == LicenseActivityRequestType.CountDurationByGroup ||
               requestType == LicenseActivityRequestType.Duration ||
               requestType == LicenseActivityRequestType.Normal)
            {
                query.SetDateTime("currenttime", DateTime.UtcNow);
                // Open sessions are measured up to the earlier of now and the range end. Example:
                // with a range ending tomorrow, currenttime_filter is now, while currenttime stays
                // now regardless of the range.
                query.SetDateTime("currenttime_filter", DateExtensions.MinOf(DateTime.UtcNow, request.EndTimeUTC));
            }

            //Other possible filters
            if (!request.UserIDs.IsNullOrEmpty())
            {
                // List filters are bound only when they have entries. An empty list never reaches
                // SetParameterList.
                query.SetParameterList("userslist", request.UserIDs);
            }

            // Whitespace-only vendor or server names count as absent and are not bound.
            if (_hasServerFeatureFilter && !string.IsNullOrWhiteSpace(request.Vendor))
            {
                query.SetString("vendor", request.Vendor);
            }

            if (_hasServerFeatureFilter && !request.LicenseTypes.IsNullOrEmpty())
            {
                // License types are bound as their string names, so the SQL compares them against
                // text.
                query.SetParameterList("license_types", request.LicenseTypes.Select(c => c.ToString()).ToArray());
            }

            if (_hasServerFeatureFilter && !string.IsNullOrWhiteSpace(request.ServerName))
            {
                query.SetString("server", request.ServerName);
            }

            if (request.ProjectIDs != null && request.ProjectIDs.Count > 0)
            {
                query.SetParameterList("projectids", request.ProjectIDs);
            }

            //Add a filter for groups
            if (request.GroupIDs != null && request.GroupIDs.Count > 0)
            {
                query.SetParameterList("groupids", request.GroupIDs);
            }

            // Servers listed in deniedServersIds are bound as "servers" for the query to exclude
            // or restrict on.
            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                query.SetParameterList("servers", deniedServersIds);
            }
        }

        /// <summary>
        /// Counts distinct users with at least one session overlapping the range. A session
        /// overlaps when it starts by endTimeUTC and ends at or after startTimeUTC, or has no end
        /// time yet. Returns 0 when the database gives no value.
        /// </summary>
        public int GetNumOfActiveUsers(DateTime startTimeUTC, DateTime endTimeUTC)
        {
            int result = 0;

            // The inner select lists USER_ID once per session, and the outer COUNT(DISTINCT)
            // collapses repeats. A user with five overlapping sessions counts once.
            StringBuilder queryString = new StringBuilder("SELECT COUNT(DISTINCT USER_ID) FROM (");

            // Only inventory rows whose PACKAGE_ID is 0 or null are counted. Rows with any other
            // package id are left out.
            queryString.Append("SELECT USER_ID FROM jalderen_used_licenses_hs, jalderen_license_inventory WHERE jalderen_used_licenses_hs.LICENSE_ID = jalderen_license_inventory.ID AND (jalderen_license_inventory.PACKAGE_ID <> 0 OR jalderen_license_inventory.PACKAGE_ID IS NULL) AND START_TIME_UTC <= :endTime AND (END_TIME_UTC >= :startTime OR END_TIME_UTC IS NULL)");

            queryString.Append(") A");

            // Pairs each table name written in the SQL with its Tables constant for
            // CreateSQLQueryFormat.
            NameValue tableLinks = new NameValue
            {
                { "jalderen_used_licenses_hs", Tables.JALDEREN_USED_LICENSES_HS},
                { "jalderen_license_inventory", Tables.JALDEREN_LICENSE_INVENTORY}
            };

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
            {
                var scalarResult = session.CreateSQLQueryFormat(queryString, tableLinks)
                    .SetDateTime("startTime", startTimeUTC)
                    .SetDateTime("endTime", endTimeUTC)
                    .UniqueResult();

                // Convert.ToInt32 accepts whatever numeric type the provider returns for COUNT,
                // such as long or decimal.
                if (scalarResult != null)
                {
                    result = Convert.ToInt32(scalarResult);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns total license usage across the range as license-days. Each session's clamped
        /// duration is multiplied by its license count, and the sum is divided by 3600 and 24. Any
        /// exception is logged and 0 is returned.
        /// </summary>
        public double GetTotalUsageTime2(DateTime startTimeUTC, DateTime endTimeUTC)
        {
            double result = 0;

            // insert all times >= startDt AND <= endDt
            // join for cursors
            // update to start from startDt
            // update to end at endDt
            // calculate

            // Note jalderen_tmp_times will not be committed.  Calling BeingTransaction typically causes a Commit on the Session
            // therefore we will open a session without a Transaction context.

            string batchKey = DateTime.Now.ToString("ddMMyyyyHHmmssffffff");
            // batchKey tags this call's rows in jalderen_tmp_times. Every later statement filters
            // on ID = :key so rows from concurrent calls are not mixed.
            try
            {
                var headerTampStringBuilder = new StringBuilder();
                // Copies start, end and license count for each session overlapping the range. Only
                // inventory rows with PACKAGE_ID null or 0 and SHOW_IN_STATISTICS 'T' are copied.
                headerTampStringBuilder.Append("INSERT INTO jalderen_tmp_times (ID, START_UTC, END_UTC, TOTAL_COUNT) ");
                headerTampStringBuilder.Append(" SELECT :key, START_TIME_UTC, END_TIME_UTC, NUM_OF_LICENSES ");
                headerTampStringBuilder.Append(" FROM jalderen_used_licenses_hs LEFT JOIN jalderen_license_inventory ON jalderen_used_licenses_hs.LICENSE_ID = jalderen_license_inventory.ID ");
                headerTampStringBuilder.Append(" WHERE (jalderen_license_inventory.PACKAGE_ID IS NULL OR jalderen_license_inventory.PACKAGE_ID = 0) AND jalderen_license_inventory.SHOW_IN_STATISTICS = 'T' ");
                headerTampStringBuilder.Append(" AND START_TIME_UTC <= :end AND (END_TIME_UTC IS NULL OR END_TIME_UTC >= :start) ");

                var headerTampTablesLinks = new NameValue
                {
                    { "jalderen_tmp_times", Tables.JALDEREN_TMP_TIMES},
                    { "jalderen_used_licenses_hs", Tables.JALDEREN_USED_LICENSES_HS},
                    { "jalderen_license_inventory", Tables.JALDEREN_LICENSE_INVENTORY}
                };

                // Swaps the literal table names in the built text for their Tables constants
                // before the query is created.
                headerTampStringBuilder.Replace(headerTampTablesLinks);

                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
                {
                    var headerTampQuery = session.CreateSQLQuery(headerTampStringBuilder.ToString());
                    headerTampQuery.SetDateTime("start", startTimeUTC);
                    headerTampQuery.SetDateTime("end", endTimeUTC);
                    headerTampQuery.SetString("key", batchKey);

                    // The two updates below must run after this insert and before the sum.
                    // Otherwise sessions reaching outside the range would be counted in full.
                    headerTampQuery.ExecuteUpdate();

                    // Sessions that began before the range are moved to start at startTimeUTC.
                    var fixupStart = session.CreateSQLQuery("UPDATE " + Tables.JALDEREN_TMP_TIMES + " SET START_UTC = :start WHERE START_UTC < :start AND ID = :key");
                    fixupStart.SetString("key", batchKey);
                    fixupStart.SetDateTime("start", startTimeUTC);
                    fixupStart.ExecuteUpdate();

                    // Sessions still open, or ending after the range, are cut to end at
                    // endTimeUTC. Example: for a range of one full day, a 2-license session from
                    // 22:00 the day before to 06:00 becomes 00:00 to 06:00, which is 21600 s × 2 /
                    // 86400 = 0.5.
                    var fixupEnd = session.CreateSQLQuery("UPDATE " + Tables.JALDEREN_TMP_TIMES + " SET END_UTC = :end WHERE (END_UTC > :end OR END_UTC IS NULL) AND ID = :key");
                    fixupEnd.SetString("key", batchKey);
                    fixupEnd.SetDateTime("end", endTimeUTC);
                    fixupEnd.ExecuteUpdate();

                    // The default statement serves any DBType not matched below. The three
                    // branches give the same day-based sum in each database's own date arithmetic.
                    string totalDiffStatement = "SELECT SUM ((datediff (second, START_UTC, END_UTC)*1.0)*TOTAL_COUNT)/3600.0/24.0 FROM " + Tables.JALDEREN_TMP_TIMES + " WHERE ID=:key";

                    if (SessionProducer.Instance.DBType == "SQLEXPRESS" || SessionProducer.Instance.DBType == "SqlServer_WinAuth" || SessionProducer.Instance.DBType == "SqlServer_SQLServerAuth")
                    {
                        totalDiffStatement = "SELECT SUM((DATEDIFF(\"ss\", START_UTC, END_UTC))*1.0/3600/24*TOTAL_COUNT) FROM " + Tables.JALDEREN_TMP_TIMES + " WHERE ID=:key";
                    }

                    else if (SessionProducer.Instance.DBType == "Oracle")
                    {
                        // For Oracle, the date difference is used as the duration, multiplied by
                        // license count, summed and rounded to five decimals.
                        totalDiffStatement = "SELECT ROUND(SUM((sysdate + (END_UTC - START_UTC) - sysdate)*TOTAL_COUNT), 5) FROM " + Tables.JALDEREN_TMP_TIMES + " WHERE ID=:key";
                    }
                    else if (SessionProducer.Instance.DBType == "MySql")
                    {
                        totalDiffStatement = "SELECT SUM((TIMESTAMPDIFF(SECOND, START_UTC, END_UTC))*1.0/3600/24*TOTAL_COUNT) FROM " + Tables.JALDEREN_TMP_TIMES + " WHERE ID=:key";
                    }

                    // totalSeconds holds the day-based sum produced above, not a count of seconds.
                    decimal totalSeconds = session.CreateSQLQuery(totalDiffStatement).SetString("key", batchKey).UniqueResult<decimal>();

                    // Removes this batch's staging rows once the sum has been read.
                    session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_TMP_TIMES + " WHERE ID=:key").SetString("key", batchKey).ExecuteUpdate();

                    result = (double)totalSeconds;
                }
            }
            catch (Exception ex)
            {
                // The range is logged in general date format. The method still returns the initial
                // 0.
                _logger.Error(string.Format("Error querying license usage time. Start date (utc): {0} End date (utc): {1}", startTimeUTC.ToString("G"), endTimeUTC.ToString("G")), ex);
            }

            return result;
        }

        /// <summary>
        /// Sums the licenses held at one instant on a named feature. featureVersion "AllVersions"
        /// drops the version filter, and a null vendor or serverName drops that filter. Returns 0
        /// when no rows match.
        /// </summary>
        public int GetNumOfLicensesAtATime(string serverName, string featureName, DateTime timeUTC, string vendor, string featureVersion)
        {
            int? result = 0;

            LicenseInUseHS licenseInUseHSAlias = null;
            License licenseAlias = null;
            LicenseServer serverAlias = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
            {
                // Joins each history row to its license and that license's server so feature,
                // version, vendor and server description can be filtered.
                var query = session.QueryOver(() => licenseInUseHSAlias)
                    .JoinAlias(() => licenseInUseHSAlias.ParentLicense, () => licenseAlias)
                    .JoinAlias(() => licenseAlias.ParentServer, () => serverAlias);

                // Counts sessions with StartTime at or before timeUTC and EndTime at or after it,
                // summing their NumOfLicenses.
                query.SelectList(list => list.SelectSum(l => l.NumOfLicenses))
                    .Where(l => l.StartTime <= timeUTC)
                    .And(l => l.EndTime >= timeUTC);

                var conjunction = new Conjunction();
                conjunction.Add(() => licenseAlias.Name == featureName);

                // The feature name is always required. Optional conditions are added to the same
                // conjunction, so they combine with AND.
                if (featureVersion != "AllVersions")
                {
                    conjunction.Add(() => licenseAlias.Version == featureVersion);
                }

                if (vendor != null)
                {
                    conjunction.Add(() => licenseAlias.Vendor == vendor);
                }

                if (serverName != null)
                {
                    conjunction.Add(() => serverAlias.Description == serverName);
                }

                // Reading Value runs the query. SUM over no rows yields null, which the return
                // turns into 0.
                result = query 
                    .Where(conjunction)
                    .FutureValue<int?>()
                    .Value;
            }

            return result??0;
        }

        /// <summary>
        /// Builds one warning per user and feature name for open sessions that appear more than
        /// once for the same user, license and hostname. Hostnames in a group are joined into one
        /// string, and their license counts are added.
        /// </summary>
        public List<FeatureWarning> GetDoubleUserWarning()
        {
            List<FeatureWarning> warnings = new List<FeatureWarning>();
            // Results are ordered by user, license and hostname so the loop below can merge
            // adjacent rows without a lookup table.
            StringBuilder query = new StringBuilder("SELECT D.USER_NAME, A.HOSTNAME, A.LICENSE_ID, MAX(B.LIC_COUT) MAX_LIC_COUNT, MAX(E.DESCRIPTION) MAX_SERVER, MAX(C.NAME) MAX_NAME ");
            query.Append(" FROM ");
            // Subquery B keeps only open rows (END_TIME_UTC null) whose user, license and hostname
            // group holds more than one row, and sums NUM_OF_LICENSES per group as LIC_COUT.
            query.Append("         (SELECT USER_ID, LICENSE_ID, SUM(NUM_OF_LICENSES) LIC_COUT ");
            query.Append("          FROM jalderen_used_licenses WHERE END_TIME_UTC IS NULL");
            query.Append("          group by USER_ID, LICENSE_ID, HOSTNAME ");
            query.Append("          having count(HOSTNAME) > 1) B ");
            query.Append("      LEFT JOIN ");
            query.Append("         jalderen_used_licenses A ON B.USER_ID = A.USER_ID AND B.LICENSE_ID = A.LICENSE_ID ");
            query.Append("      LEFT JOIN ");
            query.Append("         jalderen_users D ON A.USER_ID = D.ID ");
            query.Append("      LEFT JOIN ");
            query.Append("         jalderen_license_inventory C ON C.ID = A.LICENSE_ID ");
            query.Append("      LEFT JOIN ");
            query.Append("         jalderen_license_servers E ON C.LICENSE_SERVER_ID = E.ID ");
            query.Append(" GROUP BY D.USER_NAME, A.LICENSE_ID, A.HOSTNAME ");
            query.Append(" ORDER BY D.USER_NAME, A.LICENSE_ID, A.HOSTNAME ");

            // Maps the literal table names in the SQL to Tables constants. The text name
            // jalderen_used_licenses is paired with JALDEREN_USED_LICENSES_HS.
            NameValue reverseLookup = new NameValue
            {
                { "jalderen_used_licenses", Tables.JALDEREN_USED_LICENSES_HS},
                { "jalderen_license_inventory", Tables.JALDEREN_LICENSE_INVENTORY},
                { "jalderen_license_servers", Tables.JALDEREN_LICENSE_SERVERS}
            };

            // The transaction is only read through and is disposed without a commit.
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, true, 120, null))
            using (var tran = session.BeginTransaction())
            {
                var sqlResult = session.CreateSQLQueryFormat(query, reverseLookup).List();
                if (sqlResult != null)
                {
                    string userName = "";
                    string hostName = "";
                    string serverNames = "";
                    int licenseCount = 0;
                    int serverId = 0;
                    string serverName = "";

                    int licCount = 0;

                    // Row columns come by position from the SELECT: 0 user name, 1 hostname, 2
                    // license id, 3 max count, 4 server description, 5 feature name.
                    foreach (object[] row in sqlResult)
                    {
                        var user_name = Convert.ToString(row[0]);
                        var hostname = Convert.ToString(row[1]);
                        var name = Convert.ToString(row[5]);
                        var licId = Convert.ToInt32(row[2]);
                        var srvName = Convert.ToString(row[4]);
                        licCount = Convert.ToInt32(row[3]);

                        // A new group starts when the user name or the feature name held in
                        // hostName changes, compared case-insensitively and ignoring surrounding
                        // spaces.
                        if (name.ToLower().Trim() != hostName.ToLower().Trim() || user_name.ToLower().Trim() != userName.ToLower().Trim())
                        {
                            // userName starts empty, so the first row has no previous group to
                            // flush.
                            if (userName.Trim() != "")
                            {
                                warnings.Add(new FeatureWarning(userName, serverId, serverName, hostName, serverNames, licenseCount));
                            }

                            // The new group's values are taken from the current row.
                            serverId = licId;
                            serverName = srvName;
                            userName = user_name;
                            hostName = name;
                            serverNames = hostname;
                            licenseCount = licCount;
                        }
                        else
                        {
                            // Example: rows (alice, h1, count 2) and (alice, h2, count 1) for the
                            // same feature merge into "h1, h2" with licenseCount 3.
                            serverNames = serverNames + ", " + hostname;
                            licenseCount += licCount;
                        }
                    }

                    // The last group is never closed inside the loop, so it is emitted here when
                    // there was at least one group with a non-empty user name.
                    if (userName.Trim() != "")
                    {
                        warnings.Add(new FeatureWarning(userName, serverId, serverName, hostName, serverNames, licenseCount));
                    }
                }
            }

            return warnings;
        }
    }
}
