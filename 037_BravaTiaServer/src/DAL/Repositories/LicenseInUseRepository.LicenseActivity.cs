/*
 * Reads license usage history as paged detail rows or as usage totals per group, using native SQL
 * built by hand. Both public methods open a session for the current customer, build the SQL text
 * with BuildLicenseActivity2Request for a given request type, and pass the query and the same
 * arguments to UpdateLicenseActivityQuery before listing typed rows. The builder chooses the
 * select list, joins, filters, grouping and ordering from the request type and from the database
 * engine that SessionProducer reports. User-supplied text is placed inline through
 * EscapeSqlLiteral, while named parameters such as :starttime and :endtime stay in the text.
 * Placeholder table names are swapped for the real ones as the builder's last step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Interceptions;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;
using System.Text.RegularExpressions;
using System.Text;
using NHibernate;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        /// <summary>
        /// Returns one row per usage-history record that matches the request, with durations in
        /// hours. Any exception, including a failure to open the session, is logged and the method
        /// returns null, so callers must handle a null list as well as an empty one.
        /// </summary>
        public IList<LicenseActivityResponse> GetLicenseActivityPerPage(List<int> deniedServersIds, UserUsageRequest request, Dictionary<string, string> columnsPermissions)
        {
            // Stays null unless the query runs to completion.
            IList<LicenseActivityResponse> result = null;
            try
            {
                // Opens the session with no SQL interceptor, unlike the grouped variant.
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true, 120, null))
                using (session.BeginTransaction())
                {
                    // Only the feature list and the time window are logged; the other filters in
                    // the request are not written out.
                    _logger.DebugFormatEx($"License Activity request. Features list: {(request.Features.IsNullOrEmpty() ? "No Features" : string.Join(", ", request.Features.Select(f => $"Feature: {f.Feature} Vendor: {f.Vendor} Version: {f.Version} License Type: {f.LicenseType} License Server: {f.Server}").ToArray()))}");
                    _logger.DebugFormatEx($"License Activity request: Start Time UTC: {request.StartTimeUTC} End Time UTC: {request.EndTimeUTC}");
                    // The Normal request type gives the full detail column list, every optional
                    // join, ORDER BY from the paging data and per-row durations instead of sums.
                    var queryString = BuildLicenseActivity2Request(deniedServersIds, request, LicenseActivityRequestType.Normal);
                    ISQLQuery query = session.CreateSQLQuery(queryString);
                    // The text contains named parameters such as :starttime, :endtime,
                    // :currenttime and :currenttime_filter, plus optional ones like :userslist.
                    // The query and the same arguments go to this call before List, with the
                    // column permissions passed through.
                    UpdateLicenseActivityQuery(query, deniedServersIds, request, LicenseActivityRequestType.Normal, columnsPermissions);
                    result = query.List<LicenseActivityResponse>();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error retrieving license activity data", e);
            }

            return result;
        }

        /// <summary>
        /// Returns summed usage hours per group value, chosen by request.GroupBy. Only errors from
        /// creating or running the query are caught and logged. Errors from opening the session or
        /// building the text reach the caller.
        /// </summary>
        public IList<LicenseActivityByGroupResponse> GetLicenseActivityByGroupPerPage(List<int> deniedServersIds, UserUsageRequest request)
        {
            // This interceptor is attached to the session, so it sees the SQL of this query only.
            // The detail method passes null instead.
            AddLicenseActivityGroupByIndex sqlInterceptor = new AddLicenseActivityGroupByIndex();
            IList<LicenseActivityByGroupResponse> result = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true, 120, sqlInterceptor))
            using (session.BeginTransaction())
            {
                // DurationByGroup selects GroupByField plus four SUM columns, adds GROUP BY on the
                // same expression, and adds ORDER BY when sort data is present.
                var queryString = BuildLicenseActivity2Request(deniedServersIds, request, LicenseActivityRequestType.DurationByGroup);
                try
                {
                    ISQLQuery query = session.CreateSQLQuery(queryString);
                    // No column permissions are passed for grouped results.
                    UpdateLicenseActivityQuery(query, deniedServersIds, request, LicenseActivityRequestType.DurationByGroup, null);
                    result = query.List<LicenseActivityByGroupResponse>();
                }
                catch (Exception e)
                {
                    _logger.Error("Error retrieving license activity by group data", e);
                }
            }

            // Null if listing failed, otherwise the grouped rows, which may be empty.
            return result;
        }

        /// <summary>
        /// Makes a value fit inside a single-quoted SQL literal. Single quotes are doubled, so
        /// O'Neil becomes O''Neil. On MySQL, backslashes are doubled first because MySQL reads a
        /// backslash in a string literal as an escape, so a\b becomes a\\b. Null is returned
        /// unchanged.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            // A null value stays null. When it is formatted into a literal it becomes '' and so
            // matches only empty text.
            if (value == null)
            {
                return null;
            }

            if (SessionProducer.Instance.DBType == "MySql")
            {
                value = value.Replace("\\", "\\\\");
            }

            return value.Replace("'", "''");
        }

        /// <summary>
        /// Builds the SQL text for one of the request types. Count gives COUNT(ulh.ID). Duration
        /// gives only the four summed hour columns. DurationByGroup adds GroupByField and GROUP BY.
        /// CountDurationByGroup wraps the grouped query in SELECT COUNT(1) to count the groups.
        /// Normal gives detail columns with per-row hours. Each engine gets its own date
        /// arithmetic, so the engine name from SessionProducer decides the SQL shape.
        /// </summary>
        private string BuildLicenseActivity2Request(List<int> deniedServersIds, UserUsageRequest request, LicenseActivityRequestType requestType)
        {
            // True only when the request has neither features nor products. The request-wide
            // vendor, server, license-type and additional-key filters below apply only in that
            // case, because each feature or product entry carries its own versions of those
            // conditions.
            bool filterByProductsAndFeatures = request.Features.IsNullOrEmpty() && request.Products.IsNullOrEmpty();
            // Filled only for the grouped types and used again for GROUP BY. Any other type leaves
            // it empty, so GROUP BY is never added for them.
            string groupField = string.Empty;

            StringBuilder query = new StringBuilder();

            // This opening parenthesis is closed near the end of the method. Any ORDER BY is left
            // out for this type, so the wrapped query does not carry one.
            if (requestType == LicenseActivityRequestType.CountDurationByGroup)
            {
                query.Append(@"SELECT COUNT(1) FROM ( ");
            }

            query.Append("SELECT ");
            if (requestType == LicenseActivityRequestType.Count)
            {
                query.Append(@" COUNT(ulh.ID) ");
            }
            else if (requestType == LicenseActivityRequestType.DurationByGroup || requestType == LicenseActivityRequestType.CountDurationByGroup)
            {
                // Every group choice is exposed as the column GroupByField so that one response
                // type can read it.
                string groupFieldPattern = " {0} AS GroupByField ";
                switch (request.GroupBy)
                {
                    case "User":
                        groupField = "jalderen_users.USER_NAME";
                        break;
                    case "Feature":
                        groupField = "jalderen_license_inventory.NAME";
                        break;
                    case "Server":
                        groupField = "jalderen_license_servers.DESCRIPTION";
                        break;
                    case "Vendor":
                        groupField = "jalderen_license_inventory.VENDOR";
                        break;
                    case "Group":
                        groupField = "jalderen_groups.NAME";
                        break;
                    case "Project":
                        // The braced placeholder is rewritten together with the rest of the text
                        // at the end, and GROUP BY uses the same expression, so both stay in step.
                        groupField = "{jalderen_projects}.NAME";
                        break;
                    case "Workstation":
                        groupField = "ulh.HOSTNAME";
                        break;
                    default:
                        // Any other GroupBy text is inserted as an escaped quoted literal. For
                        // example, Total gives 'Total' AS GroupByField, and GROUP BY then uses
                        // that same literal.
                        groupField = $"'{EscapeSqlLiteral(request.GroupBy)}'";
                        break;
                }
                query.Append(string.Format(groupFieldPattern, groupField));
            }
            else if (requestType != LicenseActivityRequestType.Duration)
            {
                query.Append(@"   ulh.ID AS ID,
                                  ulh.LICENSE_ID AS LICENSE_ID,
                                  ulh.NUM_OF_LICENSES AS NumberOfLicenses,
                                  ulh.IDLE_TIME as IdleTime,
                                  jalderen_license_inventory.NAME AS FeatureName,
                                  jalderen_license_inventory.VERSION AS FeatureVersion,
                                  jalderen_license_inventory.LICENSE_TYPE AS LicenseType,
                                  jalderen_license_inventory.ADDITIONAL_KEY AS AdditionalKey,
                                  ulh.HOST_ID AS HostId,
                                  jalderen_features_description_lut.DESCRIPTION AS ProductName,
                                  -- B.DESCR AS ProductName,
                                  jalderen_license_inventory.VENDOR AS VENDOR,
                                  jalderen_license_servers.DESCRIPTION AS ServerDescription,
                                  ulh.HOSTNAME AS HOSTNAME,
                                  ulh.USER_ID AS USER_ID,
                                  jalderen_users.USER_NAME AS UserName,
                                  jalderen_users.FIRST_NAME AS FirstName,
                                  jalderen_users.LAST_NAME AS LastName,
                                  jalderen_users.EMAIL AS Email,
                                  ulh.START_TIME_UTC AS StartTimeUTC,
                                  CASE WHEN ulh.END_TIME_UTC is NULL THEN ulh.END_TIME_CANDIDATE ELSE ulh.END_TIME_UTC END AS EndTimeUTC,
                                  ulh.BORROWED AS Borrowed,
                                  ulh.NUM_OF_LICENSES AS NUM_OF_LICENSES,
                                  ulh.SOURCE AS Source,
                                  ulh.PROJECT_ID AS PROJECT_ID,
                                  {jalderen_projects}.NAME AS ProjectName,
                                  ulh.GROUP_ID AS GROUP_ID,
                                  jalderen_groups.NAME AS GroupName,
                                  case when ulh.FEATURE_IS_ACCURATE = '0' and ulh.RESOLVE_STATUS = 1 then '1'
								    when ulh.FEATURE_IS_ACCURATE = '1' then '1'
									else '0' 
								  end as IsFeatureAccurate,
                                  jalderen_computers.IP AS IP ");
            }

            // Every type except Count gets two total-duration columns and two window-clipped
            // duration columns. The Token columns multiply by NUM_OF_LICENSES, so a 2-hour session
            // holding 3 licenses gives UsageTime 2 and TokenUsageTime 6.
            if (requestType == LicenseActivityRequestType.Normal || requestType == LicenseActivityRequestType.DurationByGroup || requestType == LicenseActivityRequestType.CountDurationByGroup || requestType == LicenseActivityRequestType.Duration)
            {
                var durationNativeSQLPart = string.Empty;
                var durationCalcPart = string.Empty;
                // MySQL casts to SIGNED (64-bit); it has no CAST(... AS BIGINT).
                var bigIntType = SessionProducer.Instance.DBType == "MySql" ? "SIGNED" : "BIGINT";

                // These engines and MySQL take a difference in seconds and divide by 3600.00, so
                // 5400 seconds gives 1.5 hours. An open session is measured up to :currenttime
                // when both end columns are null.
                if (SessionProducer.Instance.DBType == "Firebird" || SessionProducer.Instance.DBType == "SQLEXPRESS" || SessionProducer.Instance.DBType == "SqlServer_WinAuth" || SessionProducer.Instance.DBType == "SqlServer_SQLServerAuth")
                {
                    durationNativeSQLPart = "datediff(second ,ulh.START_TIME_UTC, COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime))";
                    durationCalcPart = "/3600.00";
                }
                else if (SessionProducer.Instance.DBType == "MySql")
                {
                    durationNativeSQLPart = "TIMESTAMPDIFF(second ,ulh.START_TIME_UTC, COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime))";
                    durationCalcPart = "/3600.00";
                }
                else if (SessionProducer.Instance.DBType == "Oracle")
                {
                    // On Oracle, subtracting dates gives days. Adding the gap to sysdate and
                    // subtracting it again, rounded to 5 places, gives a day fraction that is then
                    // multiplied by 24, so 0.0625 days becomes 1.5 hours.
                    durationNativeSQLPart = "round (sysdate + ( COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime) - ulh.START_TIME_UTC) - sysdate ,5)";
                    durationCalcPart = "*24.00";
                }
                else
                {
                    // Other engines subtract the timestamps directly and scale by 24, the same way
                    // as the Oracle branch.
                    durationNativeSQLPart = "(COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime) - ulh.START_TIME_UTC)";
                    durationCalcPart = "*24.00";
                }

                // Aggregate types sum over the whole result or per group. Casting each difference
                // to a 64-bit type before SUM keeps the total from overflowing a 32-bit integer
                // over many rows.
                if (requestType == LicenseActivityRequestType.DurationByGroup || requestType == LicenseActivityRequestType.CountDurationByGroup || requestType == LicenseActivityRequestType.Duration)
                {
                    // Duration has no column before this point, so the leading comma is only added
                    // when GroupByField or COUNT already opened the list.
                    if (requestType != LicenseActivityRequestType.Duration)
                    {
                        query.Append(" , ");
                    }
                    query.Append($@"
                                 (SUM(CAST({durationNativeSQLPart} AS {bigIntType})){durationCalcPart}) AS UsageTime ");

                    query.Append($@",
                                 (SUM(CAST({durationNativeSQLPart}*ulh.NUM_OF_LICENSES AS {bigIntType})){durationCalcPart}) AS TokenUsageTime ");
                }
                else
                {
                    // Normal needs no aggregation, so each row gets its own hours and the row
                    // count matches the history records returned.
                    query.Append($@", 
                                 {durationNativeSQLPart}{durationCalcPart} AS UsageTime ");

                    query.Append($@",
                                 {durationNativeSQLPart}{durationCalcPart}*ulh.NUM_OF_LICENSES AS TokenUsageTime ");
                }

                // The duration expression is rebuilt here, clipped to the requested window. Start
                // is the later of START_TIME_UTC and :starttime, and end is the earlier of the
                // effective end and :endtime. With a window from 08:00 to 10:00 and a session from
                // 07:00 to 09:30, this counts 08:00 to 09:30: 5400 seconds, which is 1.5 hours on
                // SQL Server. durationCalcPart keeps the engine's scale from above.
                if (SessionProducer.Instance.DBType == "Firebird")
                {
                    // :currenttime_filter is a separate parameter from :currenttime, so open
                    // sessions can be measured to a different instant inside the window than in
                    // the unclipped totals.
                    durationNativeSQLPart = $"datediff(second, IIF( ulh.START_TIME_UTC > :starttime ,  ulh.START_TIME_UTC, :starttime ) , IIF(COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime_filter) < :endtime, COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime_filter), :endtime))";
                }
                else if (SessionProducer.Instance.DBType == "SQLEXPRESS" || SessionProducer.Instance.DBType == "SqlServer_WinAuth" || SessionProducer.Instance.DBType == "SqlServer_SQLServerAuth")
                {
                    durationNativeSQLPart = $"datediff(second, CASE WHEN  ulh.START_TIME_UTC  > :starttime THEN  ulh.START_TIME_UTC ELSE :starttime END , CASE WHEN COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime_filter) < :endtime THEN COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime_filter) ELSE :endtime END)";
                }
                else if (SessionProducer.Instance.DBType == "Oracle")
                {
                    durationNativeSQLPart = $"round (sysdate + ( (CASE WHEN COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime_filter) < :endtime THEN COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime_filter) ELSE :endtime END) - ( CASE WHEN  ulh.START_TIME_UTC  > :starttime THEN ulh.START_TIME_UTC ELSE :starttime END) ) - sysdate ,5)";
                }
                else if (SessionProducer.Instance.DBType == "MySql")
                {
                    durationNativeSQLPart = $"TIMESTAMPDIFF(minute, IF (ulh.START_TIME_UTC  > :starttime , ulh.START_TIME_UTC , :starttime) , IF (COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime_filter)  < :endtime , COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime_filter) , :endtime )) ";
                }
                else
                {
                    durationNativeSQLPart = $"( (CASE WHEN COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime_filter) < :endtime THEN COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE, :currenttime_filter) ELSE :endtime END) - ( CASE WHEN  ulh.START_TIME_UTC  > :starttime THEN ulh.START_TIME_UTC ELSE :starttime END) )";
                }

                // Same aggregate or per-row split as for the unclipped columns, now giving
                // FilterUsageTime and TokenFilterUsageTime.
                if (requestType == LicenseActivityRequestType.DurationByGroup || requestType == LicenseActivityRequestType.CountDurationByGroup || requestType == LicenseActivityRequestType.Duration)
                {
                    query.Append($@", 
                                 (SUM(CAST({durationNativeSQLPart} AS {bigIntType})){durationCalcPart}) AS FilterUsageTime ");
                    query.Append($@",
                                 (SUM(CAST({durationNativeSQLPart}*ulh.NUM_OF_LICENSES AS {bigIntType})){durationCalcPart}) AS TokenFilterUsageTime ");
                }
                else
                {
                    query.Append($@", 
                                 {durationNativeSQLPart}{durationCalcPart} AS FilterUsageTime ");
                    query.Append($@",
                                 {durationNativeSQLPart}{durationCalcPart}*ulh.NUM_OF_LICENSES AS TokenFilterUsageTime ");
                }
            }

            // Oracle does not accept AS before a table alias, so the FROM clause is written with
            // and without AS.
            if (SessionProducer.Instance.DBType == "Oracle")
            {
                query.Append(@"   
                                  FROM jalderen_used_licenses_hs ulh
                                    INNER JOIN jalderen_license_inventory ON ulh.LICENSE_ID = jalderen_license_inventory.ID ");
            }
            else
            {
                query.Append(@"   
                                  FROM jalderen_used_licenses_hs as ulh
                                    INNER JOIN jalderen_license_inventory ON ulh.LICENSE_ID = jalderen_license_inventory.ID ");
            }
            // The product description table is joined only when its columns are used: for the
            // detail ProductName column or for product filters. As a LEFT JOIN, it keeps inventory
            // rows that have no description.
            if (requestType == LicenseActivityRequestType.Normal || (request.Products != null && request.Products.Count > 0))
            {
                query.Append(@"
                                LEFT JOIN jalderen_features_description_lut on jalderen_license_inventory.FEATURE_LUT_ID = jalderen_features_description_lut.ID ");
            }
            // This inner join drops usage whose inventory row points to no server. The server
            // DESCRIPTION and ENABLED filters rely on it.
            query.Append(@"
                                    INNER JOIN jalderen_license_servers ON jalderen_license_inventory.LICENSE_SERVER_ID = jalderen_license_servers.ID ");

            // The users join is inner, so usage without a matching user is dropped in detail
            // results, when grouping by user, and when filtering by user ids. Other grouped
            // queries keep such rows because the join is absent.
            if (requestType == LicenseActivityRequestType.Normal || request.GroupBy == "User" || !request.UserIDs.IsNullOrEmpty())
            {
                query.Append(@"
                                   INNER JOIN jalderen_users ON ulh.USER_ID = jalderen_users.ID ");
            }
            // The projects and groups joins are LEFT, so sessions without a project or group still
            // count, and their group value is NULL.
            if (requestType == LicenseActivityRequestType.Normal || request.GroupBy == "Project")
            {
                query.Append(@"
                                   LEFT JOIN {jalderen_projects} ON ulh.PROJECT_ID = {jalderen_projects}.ID ");
            }

            if (requestType == LicenseActivityRequestType.Normal || request.GroupBy == "Group")
            {
                query.Append(@"
                                   LEFT JOIN jalderen_groups ON ulh.GROUP_ID = jalderen_groups.ID ");
            }

            // The computers join is only needed for the IP column of the detail select.
            if (requestType == LicenseActivityRequestType.Normal)
            {
                query.Append(@"
                                   LEFT JOIN jalderen_computers ON ulh.HOSTNAME = jalderen_computers.HOSTNAME ");
            }

            // The two base conditions are always present, so the WHERE clause is always emitted.
            // Every condition in this list is joined with AND.
            List<string> filterString = new List<string>();
            filterString.Add("jalderen_license_inventory.SHOW_IN_STATISTICS = 'T'");
            filterString.Add("jalderen_license_servers.ENABLED <> '2'");

            // A session matches if any of its project-usage rows has one of the requested project
            // ids, not only through its own PROJECT_ID.
            if (request.ProjectIDs != null && request.ProjectIDs.Count > 0)
            {
                filterString.Add("EXISTS (SELECT 1 from jalderen_projects_usage where ulh.ID = jalderen_projects_usage.SESSION_ID and jalderen_projects_usage.PROJECT_ID IN (:projectids))");
            }

            // When no features are named, Duration totals and grouped totals not grouped by
            // feature count only inventory rows with no package (PACKAGE_ID null or 0).
            if (request.Features.IsNullOrEmpty() && (requestType == LicenseActivityRequestType.Duration ||
                                                     ((requestType == LicenseActivityRequestType.DurationByGroup ||
                                                       requestType == LicenseActivityRequestType.CountDurationByGroup) && request.GroupBy != "Feature")))
                filterString.Add("(jalderen_license_inventory.PACKAGE_ID IS NULL OR jalderen_license_inventory.PACKAGE_ID = 0 )");

            string filterByDate = null;
            string currentUsageDate = null;

            // On SQL Server, a session matches if it starts strictly inside the window and has
            // some end value, or if :starttime falls between its start and its END_TIME_UTC or its
            // END_TIME_CANDIDATE.
            if (SessionProducer.Instance.DBType == "SQLEXPRESS" || SessionProducer.Instance.DBType == "SqlServer_WinAuth" || SessionProducer.Instance.DBType == "SqlServer_SQLServerAuth")
            {
                filterByDate = @"(
                                            ((ulh.START_TIME_UTC > :starttime AND ulh.START_TIME_UTC < :endtime AND COALESCE(ulh.END_TIME_UTC, ulh.END_TIME_CANDIDATE) IS NOT NULL))
											OR
										    (:starttime BETWEEN ulh.START_TIME_UTC AND ulh.END_TIME_UTC)
                                                OR
                                            (:starttime BETWEEN ulh.START_TIME_UTC AND END_TIME_CANDIDATE)
                                        )";
            }
            else
            {
                // On other engines, overlap with the window means starting no later than :endtime
                // and ending no earlier than :starttime. With a window from 08:00 to 10:00, a
                // session from 07:00 to 09:00 passes because 07:00 is not after 10:00 and 09:00 is
                // not before 08:00.
                filterString.Add("ulh.START_TIME_UTC <= :endtime");
                filterByDate = @"(ulh.END_TIME_UTC >= :starttime OR 
                                                (ulh.END_TIME_UTC IS NULL AND ulh.END_TIME_CANDIDATE >= :starttime)
                                               )";
            }
            // These are sessions with no end and no candidate end that started before :endtime.
            // Under both date filters above, such rows fail every branch, so they appear only
            // through this condition.
            currentUsageDate = "(ulh.END_TIME_UTC IS NULL AND ulh.END_TIME_CANDIDATE IS NULL AND ulh.START_TIME_UTC < :endtime)";


            if (!request.IncludeCurrentUsage)
            {
                filterString.Add(filterByDate);
            }
            else
            {
                // With current usage included, a row passes if it is an open session or if it
                // overlaps the window.
                filterString.Add("(" + currentUsageDate + " OR " + filterByDate + ")");
            }

            // The :userslist condition relies on the users join, which the join logic above adds
            // whenever UserIDs is not empty.
            if (!request.UserIDs.IsNullOrEmpty())
                filterString.Add("jalderen_users.ID IN (:userslist)");

            // Each feature entry becomes one parenthesised AND group, and all groups are joined
            // with OR. Name, version, vendor, server and additional key are inlined as escaped
            // literals. For example, Feature cad, Version 2.0 and Vendor acme give (NAME = 'cad'
            // AND VERSION = '2.0' AND VENDOR = 'acme').
            if (request.Features != null && request.Features.Count > 0)
            {
                List<string> fvsFilter = new List<string>(request.Features.Count);
                for (int i = 0; i < request.Features.Count; i++)
                {
                    // Each part starts empty and only gains an AND condition when its field is
                    // set. Blank or whitespace-only strings and a null license type add nothing.
                    string licenseTypeFvsFilter = string.Empty;
                    string additionalKeyFvsFilter = string.Empty;
                    string serverFvsFilter = string.Empty;
                    string vendorFvsFilter = string.Empty;

                    if (!string.IsNullOrWhiteSpace(request.Features[i].Server))
                    {
                        serverFvsFilter = string.Format(" AND jalderen_license_servers.DESCRIPTION = '{0}'", EscapeSqlLiteral(request.Features[i].Server));
                    }

                    if (!string.IsNullOrWhiteSpace(request.Features[i].Vendor))
                    {
                        vendorFvsFilter = string.Format(" AND jalderen_license_inventory.VENDOR = '{0}'", EscapeSqlLiteral(request.Features[i].Vendor));
                    }

                    if (request.Features[i].LicenseType != null)
                    {
                        licenseTypeFvsFilter = string.Format(" AND jalderen_license_inventory.LICENSE_TYPE = '{0}'", request.Features[i].LicenseType.ToString());
                    }

                    if (!string.IsNullOrWhiteSpace(request.Features[i].AdditionalKey))
                    {
                        additionalKeyFvsFilter = string.Format(" AND jalderen_license_inventory.ADDITIONAL_KEY = '{0}'", EscapeSqlLiteral(request.Features[i].AdditionalKey));
                    }

                    // AllVersions drops the version condition. Any other non-blank version must
                    // match exactly. A blank version matches only rows whose VERSION is NULL or
                    // empty.
                    if (request.Features[i].Version == "AllVersions")
                    {
                        fvsFilter.Add(string.Format("(jalderen_license_inventory.NAME = '{0}'{1}{2}{3}{4})", EscapeSqlLiteral(request.Features[i].Feature), licenseTypeFvsFilter, additionalKeyFvsFilter, serverFvsFilter, vendorFvsFilter));
                    }
                    else if (!string.IsNullOrWhiteSpace(request.Features[i].Version))
                    {
                        fvsFilter.Add(string.Format("(jalderen_license_inventory.NAME = '{0}' AND jalderen_license_inventory.VERSION = '{1}'{2}{3}{4}{5})", EscapeSqlLiteral(request.Features[i].Feature), EscapeSqlLiteral(request.Features[i].Version), licenseTypeFvsFilter, additionalKeyFvsFilter, serverFvsFilter, vendorFvsFilter));
                    }
                    else
                    {
                        fvsFilter.Add(string.Format("(jalderen_license_inventory.NAME = '{0}' AND (jalderen_license_inventory.VERSION IS NULL OR jalderen_license_inventory.VERSION = ''){1}{2}{3}{4})", EscapeSqlLiteral(request.Features[i].Feature), licenseTypeFvsFilter, additionalKeyFvsFilter, serverFvsFilter, vendorFvsFilter));
                    }
                }
                filterString.Add(string.Format("({0})", string.Join(" OR ", fvsFilter)));
            }

            // Products are matched the same way as features, but against the description table's
            // DESCRIPTION and FEATURE_VERSION, which is why that table is joined whenever products
            // are given.
            if (request.Products != null && request.Products.Count > 0)
            {
                List<string> fvsFilter = new List<string>(request.Products.Count);
                for (int i = 0; i < request.Products.Count; i++)
                {
                    string licenseTypeFvsFilter = string.Empty;
                    string additionalKeyFvsFilter = string.Empty;
                    string serverFvsFilter = string.Empty;
                    string vendorFvsFilter = string.Empty;

                    if (!string.IsNullOrWhiteSpace(request.Products[i].Server))
                    {
                        serverFvsFilter = string.Format(" AND jalderen_license_servers.DESCRIPTION = '{0}'", EscapeSqlLiteral(request.Products[i].Server));
                    }

                    if (!string.IsNullOrWhiteSpace(request.Products[i].Vendor))
                    {
                        vendorFvsFilter = string.Format(" AND jalderen_license_inventory.VENDOR = '{0}'", EscapeSqlLiteral(request.Products[i].Vendor));
                    }

                    if (request.Products[i].LicenseType != null)
                    {
                        licenseTypeFvsFilter = string.Format(" AND jalderen_license_inventory.LICENSE_TYPE = '{0}'", request.Products[i].LicenseType.ToString());
                    }

                    if (!string.IsNullOrWhiteSpace(request.Products[i].AdditionalKey))
                    {
                        additionalKeyFvsFilter = string.Format(" AND jalderen_license_inventory.ADDITIONAL_KEY = '{0}'", EscapeSqlLiteral(request.Products[i].AdditionalKey));
                    }

                    if (request.Products[i].Version == "AllVersions")
                    {
                        fvsFilter.Add(string.Format("(jalderen_features_description_lut.DESCRIPTION = '{0}'{1}{2}{3}{4})", EscapeSqlLiteral(request.Products[i].Feature), licenseTypeFvsFilter, additionalKeyFvsFilter, serverFvsFilter, vendorFvsFilter));
                    }
                    else if (!string.IsNullOrWhiteSpace(request.Products[i].Version))
                    {
                        fvsFilter.Add(string.Format("((jalderen_features_description_lut.DESCRIPTION = '{0}' AND jalderen_features_description_lut.FEATURE_VERSION = '{1}'){2}{3}{4}{5})", EscapeSqlLiteral(request.Products[i].Feature), EscapeSqlLiteral(request.Products[i].Version), licenseTypeFvsFilter, additionalKeyFvsFilter, serverFvsFilter, vendorFvsFilter));
                    }
                    else
                    {
                        fvsFilter.Add(string.Format("((jalderen_features_description_lut.DESCRIPTION = '{0}' AND (jalderen_features_description_lut.FEATURE_VERSION IS NULL OR jalderen_features_description_lut.FEATURE_VERSION = '')){2}{3}{4}{5})", EscapeSqlLiteral(request.Products[i].Feature), request.Products[i].Version, licenseTypeFvsFilter, additionalKeyFvsFilter, serverFvsFilter, vendorFvsFilter));
                    }
                }
                filterString.Add(string.Format("({0})", string.Join(" OR ", fvsFilter)));
            }

            // :vendor, :server and :license_types are named parameters rather than inlined text.
            // These conditions apply only when no feature or product entries were given.
            if (filterByProductsAndFeatures && !string.IsNullOrWhiteSpace(request.Vendor))
            {
                filterString.Add("jalderen_license_inventory.VENDOR = :vendor");
            }

            if (!request.Workstations.IsNullOrEmpty())
            {
                List<string> workstations = new List<string>();
                foreach (var value in request.Workstations)
                {
                    // * in a workstation pattern becomes the SQL % wildcard before escaping, so
                    // lab-* gives HOSTNAME LIKE 'lab-%'. The included patterns are joined with OR,
                    // so matching any one is enough.
                    var hostname = EscapeSqlLiteral(value.Replace("*", "%"));
                    workstations.Add($"ulh.HOSTNAME LIKE '{hostname}'");
                }

                filterString.Add(string.Format("({0})", string.Join(" OR ", workstations)));
            }

            // Excluded patterns are joined with AND, so a host is kept only if it matches none of
            // them.
            if (!request.ExcludedWorkstations.IsNullOrEmpty())
            {
                List<string> excludedWorkstations = new List<string>();
                foreach (var value in request.ExcludedWorkstations)
                {
                    var hostname = EscapeSqlLiteral(value.Replace("*", "%"));
                    excludedWorkstations.Add($"ulh.HOSTNAME NOT LIKE '{hostname}'");
                }

                filterString.Add(string.Format("({0})", string.Join(" AND ", excludedWorkstations)));
            }

            if (filterByProductsAndFeatures && !string.IsNullOrWhiteSpace(request.ServerName))
            {
                filterString.Add("jalderen_license_servers.DESCRIPTION = :server");
            }

            if (filterByProductsAndFeatures && !request.LicenseTypes.IsNullOrEmpty())
            {
                filterString.Add("jalderen_license_inventory.LICENSE_TYPE in (:license_types)");
            }

            // Each additional key is a substring match (like '%key%'), and the keys are joined
            // with OR.
            if (filterByProductsAndFeatures && !request.AdditionalKey.IsNullOrEmpty())
            {
                var filters = new List<string>();
                foreach (var ak in request.AdditionalKey)
                {
                    filters.Add(string.Format("jalderen_license_inventory.ADDITIONAL_KEY like '%{0}%'", EscapeSqlLiteral(ak)));
                }

                filterString.Add($"({string.Join(" OR ", filters.ToArray())})");
            }

            // GROUP_ID is written without a table prefix here, unlike the other filter columns.
            if (request.GroupIDs != null && request.GroupIDs.Count > 0)
            {
                filterString.Add("GROUP_ID IN (:groupids)");
            }

            // Usage on the caller's denied license servers is removed, with the ids bound as
            // :servers.
            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                filterString.Add("NOT(jalderen_license_servers.ID IN (:servers))");
            }

            if (filterString.Count > 0)
            {
                query.Append(" WHERE ");
                query.Append(string.Join(" AND ", filterString.ToArray()));
            }

            // Grouping uses the same expression as GroupByField, so each distinct value becomes
            // one row. For User grouping, that is one row per USER_NAME.
            if (requestType == LicenseActivityRequestType.DurationByGroup || requestType == LicenseActivityRequestType.CountDurationByGroup)
            {
                query.Append(string.Format(" GROUP BY {0} ", groupField));
            }

            // Only the two paged types get ORDER BY. Each sort key goes through
            // AnalyzeSortLicenseActivityPerPage, and one Direction applies to every key. asc in
            // any letter case gives asc, any other non-blank value gives desc, and blank adds no
            // keyword. Sort keys UserName and StartTimeUTC with ASC give two comma-separated keys,
            // each followed by asc.
            if (requestType == LicenseActivityRequestType.Normal || requestType == LicenseActivityRequestType.DurationByGroup)
            {
                var paging = request.BaseInfo.PagingData;
                if (paging != null && paging.Sort != null && paging.Sort.Count > 0)
                {
                    query.AppendLine();
                    query.Append(@"
                                   ORDER BY ");
                    var firsttime = true;
                    foreach (var sortPart in paging.Sort)
                    {
                        string trimColumn = AnalyzeSortLicenseActivityPerPage(sortPart.Trim());
                        if (firsttime)
                        {
                            query.Append(trimColumn.Trim());
                            firsttime = false;
                        }
                        else
                        {
                            query.Append(", " + trimColumn.Trim());
                        }

                        if (paging.Direction.Trim() != "")
                        {
                            if (paging.Direction.Trim().ToLower() == "asc")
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
            }

            // This closes the COUNT(1) subquery. SQL Server and MySQL require an alias on a
            // derived table, so gbf is added for every engine except Oracle.
            if (requestType == LicenseActivityRequestType.CountDurationByGroup)
            {
                query.AppendFormat(" ) {0}", SessionProducer.Instance.DBType != "Oracle" ? "as gbf" : string.Empty);
            }

            // The lower-case table names used in the text are placeholders, each mapped to its
            // value in Tables. The braces around the projects placeholder keep it distinct from
            // the start of jalderen_projects_usage.
            var replaceDict = new NameValue() {
                                                  {"jalderen_users", Tables.JALDEREN_USERS},
                                                  {"jalderen_license_inventory", Tables.JALDEREN_LICENSE_INVENTORY},
                                                  {"jalderen_license_servers", Tables.JALDEREN_LICENSE_SERVERS},
                                                  {"jalderen_groups", Tables.JALDEREN_GROUPS},
                                                  {"{jalderen_projects}", Tables.JALDEREN_PROJECTS},
                                                  {"jalderen_projects_usage", Tables.JALDEREN_PROJECTS_USAGE},
                                                  {"jalderen_computers", Tables.JALDEREN_COMPUTERS},
                                                  {"jalderen_used_licenses_hs", Tables.JALDEREN_USED_LICENSES_HS},
                                                  {"jalderen_features_description_lut", Tables.JALDEREN_FEATURES_DESCRIPTION_LUT}
                                              };
            // The replacement runs over the whole text, so the SELECT, JOIN, WHERE and GROUP BY
            // parts all receive the real table names.
            return query.Replace(replaceDict).ToString();
        }
    }
}
