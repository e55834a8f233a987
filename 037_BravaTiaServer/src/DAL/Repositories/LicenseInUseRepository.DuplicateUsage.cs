/*
 * Finds users who hold active license usage more than once, and measures hours of license use per
 * project, using native SQL through NHibernate sessions. GetDuplicateUsageWarning turns a list of
 * feature filters into OR'd SQL clauses with indexed named parameters, runs one query over the
 * currently open usage rows, and folds the sorted result rows into FeatureWarning objects.
 * GetProjectLevels builds an INSERT…SELECT that copies overlapping historical sessions into a
 * levels table tagged with a per-call key. It then clamps their times to the requested window,
 * sums durations per project with dialect-specific SQL, and removes the tagged rows. Both methods
 * keep the SQL placeholders and the parameter bindings under the same conditions, so a query never
 * carries an unbound name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using NHibernate;
using BravaTia.Shared.Public;
using FluentNHibernate.Data;
using NHibernate.Transform;
using NHibernate.Criterion;
using BravaTia.Server.Enums;
using NHibernate.Type;
using SeltaNo.Shared;
using System.Data.SqlClient;
using log4net;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        /// <summary>
        /// Returns one FeatureWarning per group of consecutive result rows that share user name,
        /// feature name and, when checkBorrowed is set, the borrowed flag. featureMatch and
        /// hostMatch choose whether a duplicate means the same or different licenses, and the same
        /// or different hosts. The servers and vendors lists further narrow the rows that are
        /// reported.
        /// </summary>
        public List<FeatureWarning> GetDuplicateUsageWarning(List<string> servers, List<string> vendors, List<FeatureVendorServer> features, AlertRuleConditionMatch featureMatch, AlertRuleConditionMatch hostMatch, bool checkBorrowed )
        {
            List<FeatureWarning> retVal = new List<FeatureWarning>();
            // With no feature filters, the method never opens a session and returns an empty list.
            if (features != null && features.Count > 0)
            {
                // Collects one parenthesised clause per feature; these are joined with OR and used
                // twice, in the inner and outer WHERE.
                List<string> whereQueries = new List<string>(features.Count);
                Dictionary<string, string> featureParameters = new Dictionary<string, string>();
                string typeQuery;
                string additionalQuery;
                string serverQuery;
                string vendorQuery;
                // Parameter names carry the index x (f_name0, f_server0, f_name1…), so each
                // feature's values stay distinct inside the single OR'd condition.
                for (int x = 0; x < features.Count; ++x)
                {
                    // The fragments are cleared on each pass so that filters from the previous
                    // feature do not carry over into this clause.
                    typeQuery = string.Empty;
                    additionalQuery = string.Empty;
                    serverQuery = string.Empty;
                    vendorQuery = string.Empty;

                    if (!string.IsNullOrWhiteSpace(features[x].Server))
                    {
                        serverQuery = string.Format(" AND E.DESCRIPTION = :f_server{0}", x);
                        featureParameters["f_server" + x] = features[x].Server;
                    }
                    if (!string.IsNullOrWhiteSpace(features[x].Vendor))
                    {
                        vendorQuery = string.Format(" AND C.VENDOR = :f_vendor{0}", x);
                        featureParameters["f_vendor" + x] = features[x].Vendor;
                    }

                    if (features[x].LicenseType.HasValue)
                    {
                        // The license type is written into the SQL as its enum name in quotes
                        // rather than bound, so it adds no entry to featureParameters.
                        typeQuery = string.Format(" AND C.LICENSE_TYPE = '{0}'", features[x].LicenseType.ToString());
                    }
                    if (!string.IsNullOrWhiteSpace(features[x].AdditionalKey))
                    {
                        additionalQuery = string.Format(" AND C.ADDITIONAL_KEY = :f_additional{0}", x);
                        featureParameters["f_additional" + x] = features[x].AdditionalKey;
                    }

                    // The name is always bound, with null turned into an empty string, because
                    // every clause below refers to :f_nameX.
                    featureParameters["f_name" + x] = features[x].Feature ?? string.Empty;
                    // "AllVersions" leaves the version column unchecked; a non-blank version must
                    // match exactly; a blank or null version matches only rows whose VERSION is
                    // NULL or empty. Example: feature "CAD" with version "2.0" and vendor "V" at
                    // x=1 gives (C.NAME = :f_name1 AND C.VERSION = :f_version1 AND C.VENDOR =
                    // :f_vendor1).
                    if(features[x].Version == "AllVersions")
                        whereQueries.Add(string.Format("(C.NAME = :f_name{0}{1}{2}{3}{4})", x, typeQuery, additionalQuery, serverQuery, vendorQuery));
                    else if (!string.IsNullOrWhiteSpace(features[x].Version))
                    {
                        featureParameters["f_version" + x] = features[x].Version;
                        whereQueries.Add(string.Format("(C.NAME = :f_name{0} AND C.VERSION = :f_version{1}{2}{3}{4}{5})", x, x, typeQuery, additionalQuery, serverQuery, vendorQuery));
                    }
                    else
                        whereQueries.Add(string.Format("(C.NAME = :f_name{0} AND (C.VERSION IS NULL OR C.VERSION = ''){1}{2}{3}{4})", x, typeQuery, additionalQuery, serverQuery, vendorQuery));
                }

                StringBuilder strbQuery = new StringBuilder();
                // Columns come out in the order USER_NAME, HOSTNAME, LICENSE_ID, MAX_LIC_COUNT,
                // MAX_SERVER, MAX_NAME, then BORROWED only when checkBorrowed is set; the loop
                // below reads them by these indexes 0–6.
                strbQuery.AppendFormat(" SELECT D.USER_NAME, A.HOSTNAME, A.LICENSE_ID, MAX(B.LIC_COUT) MAX_LIC_COUNT, MAX(E.DESCRIPTION) MAX_SERVER, MAX(C.NAME) MAX_NAME {0} ", checkBorrowed ? ", A.BORROWED" : ""  );
                strbQuery.Append(" FROM ");
                // Subquery B sums license counts per user. It also groups by LICENSE_ID when
                // featureMatch is Same, and by HOSTNAME when hostMatch is Same.
                strbQuery.AppendFormat("   (SELECT USER_ID, {0}{1} SUM(NUM_OF_LICENSES) LIC_COUT ", featureMatch == AlertRuleConditionMatch.Same ? "LICENSE_ID, " : "", hostMatch == AlertRuleConditionMatch.Same ? "HOSTNAME, " : "");
                strbQuery.Append("        FROM jalderen_used_licenses B1 ");
                strbQuery.Append("        JOIN JALDEREN_LICENSE_INVENTORY C ON C.ID = B1.LICENSE_ID AND C.DATE_TO_UTC IS NULL");
                strbQuery.Append("        JOIN jalderen_license_servers E ON C.LICENSE_SERVER_ID = E.ID ");
                strbQuery.Append("       WHERE B1.END_TIME_UTC IS NULL AND E.ENABLED = '1' AND (" + string.Join(" OR ", whereQueries) + ")");
                strbQuery.AppendFormat("  group by USER_ID {0}{1} ", featureMatch == AlertRuleConditionMatch.Same ? ", LICENSE_ID" : "", hostMatch == AlertRuleConditionMatch.Same ? ", HOSTNAME" : "");
                // With LICENSE_ID grouped (Same), count > 1 means the same license appears in
                // several open rows; with Different, count(distinct LICENSE_ID) > 1 needs two
                // different licenses. Example: user U with open rows (L1,h1) and (L1,h2), feature
                // Same and host Different: group (U,L1) has count 2 and 2 distinct hosts, so it
                // qualifies.
                strbQuery.AppendFormat("  HAVING count({0}LICENSE_ID) > 1 {1}{2}) B ", featureMatch == AlertRuleConditionMatch.Different ? "distinct " : "", hostMatch == AlertRuleConditionMatch.Different ? " and count(distinct HOSTNAME) > 1" : "", checkBorrowed ? " and count( distinct BORROWED) > 1" : "");
                strbQuery.Append("      JOIN ");
                // Joins back to the user's open usage rows, restricted to the same license or host
                // when B was grouped on it. The qualifying group's individual rows come out this
                // way.
                strbQuery.AppendFormat("   jalderen_used_licenses A ON B.USER_ID = A.USER_ID {0}{1} AND A.END_TIME_UTC IS NULL", featureMatch == AlertRuleConditionMatch.Same ? " AND B.LICENSE_ID = A.LICENSE_ID" : "", hostMatch == AlertRuleConditionMatch.Same ? " AND B.HOSTNAME = A.HOSTNAME" : "");
                strbQuery.Append("      JOIN ");
                strbQuery.Append("         jalderen_users D ON A.USER_ID = D.ID ");
                strbQuery.Append("      JOIN ");
                strbQuery.Append("         jalderen_license_inventory C ON C.ID = A.LICENSE_ID AND C.DATE_TO_UTC IS NULL ");

                // The vendor filter sits in the join condition of C and must stay under the same
                // condition as the SetParameterList("vendors") call below.
                if (vendors != null && vendors.Count > 0)
                {
                    strbQuery.Append("    AND C.VENDOR IN (:vendors) ");
                }
                
                strbQuery.Append("      JOIN ");
                strbQuery.Append("         jalderen_license_servers E ON C.LICENSE_SERVER_ID = E.ID ");

              
                // Same pairing as the vendor filter: this placeholder and the "servers" binding
                // are added only for a non-empty list.
                if (servers != null && servers.Count > 0)
                {
                    strbQuery.Append("    AND E.DESCRIPTION IN (:servers) ");
                }
                // The feature clauses are applied again because A is joined by user, and when
                // featureMatch is Different, on user alone, which would otherwise bring in
                // unrelated licenses. The same parameter names appear in both copies, so one
                // binding per name serves both.
                strbQuery.Append("     WHERE E.ENABLED = '1' AND (" + string.Join(" OR ", whereQueries) + ") ");
                // ORDER BY puts each user's rows next to each other, and the merging loop depends
                // on this because it only compares each row with the previous one.
                strbQuery.AppendFormat(" GROUP BY D.USER_NAME, A.LICENSE_ID, A.HOSTNAME {0}", checkBorrowed ? ", A.BORROWED" : "");
                strbQuery.AppendFormat(" ORDER BY D.USER_NAME, A.LICENSE_ID, A.HOSTNAME {0}", checkBorrowed ? ", A.BORROWED" : "");
                // Pairs the lowercase table names used in the SQL text with Tables constants, and
                // hands them to CreateSQLQueryFormat together with the text.
                NameValue nameValue = new NameValue()
                {
                    {"jalderen_used_licenses", Tables.JALDEREN_USED_LICENSES_HS},
                    {"jalderen_license_inventory", Tables.JALDEREN_LICENSE_INVENTORY},
                    {"jalderen_license_servers", Tables.JALDEREN_LICENSE_SERVERS},
                    {"jalderen_users", Tables.JALDEREN_USERS}
                };
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true, 120))
                {
                    using (session.BeginTransaction())
                    {
                        var queryObj = session.CreateSQLQueryFormat(strbQuery, nameValue);
                        foreach (var parameter in featureParameters)
                        {
                            queryObj.SetString(parameter.Key, parameter.Value);
                        }

                        if (vendors != null && vendors.Count > 0)
                        {
                            queryObj.SetParameterList("vendors", vendors);
                        }

                        if (servers != null && servers.Count > 0)
                        {
                            queryObj.SetParameterList("servers", servers);
                        }

                        // Each result row arrives as an object[] in the column order of the
                        // SELECT.
                        var query = queryObj.List();
                        if (query != null)
                        {
                            // The last* and max* variables describe the group being accumulated;
                            // lastName starting empty marks that no group has begun yet.
                            string lastName = "";
                            string lastHost = "";
                            string lastUsers = "";
                            int maxLicCount = 0;
                            int maxLicServer = 0;
                            string maxFeature = "";
                            int licCount = 0;
                            char? lastBorrowed = null;

                            foreach (object[] obj in query)
                            {
                                // nameTemp holds USER_NAME (column 0). userTemp holds MAX_NAME,
                                // the feature name (column 5). serverIdTmp holds LICENSE_ID
                                // (column 2). featureNameTemp holds MAX_SERVER, the server
                                // description (column 4).
                                string nameTemp = Convert.ToString(obj[0]);
                                string hostTemp = Convert.ToString(obj[1]);
                                string userTemp = Convert.ToString(obj[5]);
                                int serverIdTmp = Convert.ToInt32(obj[2]);
                                string featureNameTemp = Convert.ToString(obj[4]);
                                licCount = Convert.ToInt32(obj[3]);
                                char? borrowedTemp = null;
                                if(checkBorrowed)
                                {
                                    // Column 6 exists only when checkBorrowed added A.BORROWED to
                                    // the SELECT, so it is read only then.
                                    borrowedTemp = Convert.ToChar(obj[6]);
                                }
                                    
                                // A new group starts when the feature name or user name differs
                                // from the previous row (compared trimmed and case-insensitive),
                                // or when the borrowed flag changes while checkBorrowed is set.
                                if (userTemp.ToLower().Trim() != lastUsers.ToLower().Trim() || nameTemp.ToLower().Trim() != lastName.ToLower().Trim() || (checkBorrowed && borrowedTemp != lastBorrowed))
                                {
                                    // The previous group is emitted only if its user name is
                                    // non-blank. This skips the empty start state and also any
                                    // group whose user name is whitespace.
                                    if(lastName.Trim() != "")
                                        retVal.Add(new FeatureWarning(lastName, maxLicServer, maxFeature, lastUsers, lastHost, maxLicCount, lastBorrowed));
                                    // The first row of a group fixes the license id, server text
                                    // and feature name reported for the whole group.
                                    maxLicServer = serverIdTmp;
                                    maxFeature = featureNameTemp;
                                    lastName = nameTemp;
                                    lastUsers = userTemp;
                                    lastHost = hostTemp;
                                    maxLicCount = licCount;
                                    lastBorrowed = borrowedTemp;
                                }
                                else
                                {
                                    // Rows in the same group append their host to a
                                    // comma-separated list and add their count. Example: hosts h1
                                    // (2) then h2 (1) give "h1, h2" with a count of 3.
                                    lastHost += ", " + hostTemp;
                                    maxLicCount = maxLicCount + licCount;
                                }
                            }
                            // The loop only emits a group when the next one starts, so the final
                            // group is flushed here.
                            if (lastName.Trim() != "")
                                retVal.Add(new FeatureWarning(lastName, maxLicServer, maxFeature, lastUsers, lastHost, maxLicCount, lastBorrowed));
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the hours of license use per project within [StartTimeUTC, EndTimeUTC]. Any
        /// exception is logged and the result is then null, not an empty list.
        /// </summary>
        public IList<ProjectLevel> GetProjectLevels(ProjectLevelsRequest request)
        {
            IList<ProjectLevel> retVal = null;
            // This key tags every row this call inserts, and the later UPDATE, SELECT and DELETE
            // filter on it.
            var currentDateKey = DateTime.Now.ToString("ddMMyyyyHHmmssffffff");
            // For these three SQL Server types the levels table is named with a '#' prefix, a
            // connection-local temporary table created by CreateSQLServerTmpTable.
            var isSQLServer = SessionProducer.Instance.DBType == "SQLEXPRESS" || SessionProducer.Instance.DBType == "SqlServer_WinAuth" || SessionProducer.Instance.DBType == "SqlServer_SQLServerAuth";
            try
            {
                StringBuilder strbQuery = new StringBuilder();
                strbQuery.Append("INSERT INTO " + (isSQLServer ? "#" : "") + "jalderen_tmp_levels (ID, VENDOR, SERVER, NAME, START_UTC, END_UTC, GROUP_ID, GROUP_NAME, PROJECT_ID, PROJECT_NAME, USER_ID, USER_NAME) ");
                // A session's start is its project usage start if one exists, otherwise the
                // session start. Its end falls back from project end to session end, then to
                // END_TIME_CANDIDATE, then to :currenttime.
                strbQuery.Append(" SELECT :key, jalderen_license_inventory.VENDOR, jalderen_license_servers.DESCRIPTION, jalderen_license_inventory.NAME, COALESCE(jalderen_projects_usage.START_DATE_UTC, jalderen_used_licenses_hs.START_TIME_UTC), COALESCE(jalderen_projects_usage.END_DATE_UTC, jalderen_used_licenses_hs.END_TIME_UTC, jalderen_used_licenses_hs.END_TIME_CANDIDATE, :currenttime), GROUP_ID, jalderen_groups.NAME, jalderen_projects_usage.PROJECT_ID, {jalderen_projects}.NAME, USER_ID, jalderen_users.USER_NAME ");
                strbQuery.Append(" FROM jalderen_used_licenses_hs LEFT JOIN jalderen_license_inventory ON jalderen_used_licenses_hs.LICENSE_ID = jalderen_license_inventory.ID ");
                // All joins are LEFT joins, so sessions without project usage are still inserted
                // with a NULL PROJECT_ID and end up in a group of their own.
                strbQuery.Append(" LEFT JOIN jalderen_projects_usage ON jalderen_used_licenses_hs.ID = jalderen_projects_usage.SESSION_ID LEFT JOIN {jalderen_projects} ON jalderen_projects_usage.PROJECT_ID = {jalderen_projects}.ID LEFT JOIN jalderen_groups ON jalderen_used_licenses_hs.GROUP_ID = jalderen_groups.ID ");
                strbQuery.Append(" LEFT JOIN jalderen_users ON jalderen_used_licenses_hs.USER_ID = jalderen_users.ID LEFT JOIN jalderen_license_servers ON jalderen_license_inventory.LICENSE_SERVER_ID = jalderen_license_servers.ID ");
                strbQuery.Append(" WHERE jalderen_license_inventory.SHOW_IN_STATISTICS = 'T' AND jalderen_license_servers.ENABLED <> '2' ");
                // Without feature filters, only inventory rows with no package (PACKAGE_ID NULL or
                // 0) are counted.
                if (request.Features == null || request.Features.Count == 0)
                {
                    strbQuery.Append(" AND (jalderen_license_inventory.PACKAGE_ID IS NULL OR jalderen_license_inventory.PACKAGE_ID = 0 ) ");
                }
                // Keeps sessions that overlap the window: begun by :end, and either ended at or
                // after :start, or still open with no end candidate or a candidate at or after
                // :start. Example: window 09:00–11:00 keeps a session 08:00–09:30 but drops one
                // from 07:00 to 08:00.
                strbQuery.Append(" AND jalderen_used_licenses_hs.START_TIME_UTC <= :end AND ((jalderen_used_licenses_hs.END_TIME_UTC IS NULL AND (jalderen_used_licenses_hs.END_TIME_CANDIDATE IS NULL OR jalderen_used_licenses_hs.END_TIME_CANDIDATE >= :start)) OR jalderen_used_licenses_hs.END_TIME_UTC >= :start) ");
                Dictionary<string, string> featureParameters = new Dictionary<string, string>();
                List<string> featureVersionJoined = null;
                if(!request.Features.IsNullOrEmpty())
                {
                    featureVersionJoined = new List<string>(request.Features.Count);
                    string typeQuery = string.Empty;
                    string additionalQuery = string.Empty;
                    string serverQuery = string.Empty;
                    string vendorQuery = string.Empty;
                    // Builds the same per-feature clause shapes as GetDuplicateUsageWarning, with
                    // full table names, and OR's them into one AND condition.
                    for (int x = 0; x < request.Features.Count; ++x)
                    {
                        typeQuery = string.Empty;
                        additionalQuery = string.Empty;
                        serverQuery = string.Empty;
                        vendorQuery = string.Empty;

                        if (!string.IsNullOrWhiteSpace(request.Features[x].Server))
                        {
                            serverQuery = string.Format(" AND jalderen_license_servers.DESCRIPTION = :f_server{0}", x);
                            featureParameters["f_server" + x] = request.Features[x].Server;
                        }

                        if (!string.IsNullOrWhiteSpace(request.Features[x].Vendor))
                        {
                            vendorQuery = string.Format(" AND jalderen_license_inventory.VENDOR = :f_vendor{0}", x);
                            featureParameters["f_vendor" + x] = request.Features[x].Vendor;
                        }

                        if (request.Features[x].LicenseType.HasValue)
                        {
                            typeQuery = string.Format(" AND jalderen_license_inventory.LICENSE_TYPE = '{0}'", request.Features[x].LicenseType.ToString());
                        }

                        if (!string.IsNullOrWhiteSpace(request.Features[x].AdditionalKey))
                        {
                            additionalQuery = string.Format(" AND jalderen_license_inventory.ADDITIONAL_KEY = :f_additional{0}", x);
                            featureParameters["f_additional" + x] = request.Features[x].AdditionalKey;
                        }

                        featureParameters["f_name" + x] = request.Features[x].Feature ?? string.Empty;
                        if(request.Features[x].Version == "AllVersions")                        
                            featureVersionJoined.Add(string.Format("(jalderen_license_inventory.NAME = :f_name{0}{1}{2}{3}{4})", x, typeQuery, additionalQuery, serverQuery, vendorQuery));                        
                        else if (!string.IsNullOrWhiteSpace(request.Features[x].Version))
                        {
                            featureParameters["f_version" + x] = request.Features[x].Version;
                            featureVersionJoined.Add(string.Format("(jalderen_license_inventory.NAME = :f_name{0} AND jalderen_license_inventory.VERSION = :f_version{1}{2}{3}{4}{5})", x, x, typeQuery, additionalQuery, serverQuery, vendorQuery));
                        }
                        else
                            featureVersionJoined.Add(string.Format("(jalderen_license_inventory.NAME = :f_name{0} AND (jalderen_license_inventory.VERSION IS NULL OR jalderen_license_inventory.VERSION = ''){2}{3}{4}{5})", x, request.Features[x].Version, typeQuery, additionalQuery, serverQuery, vendorQuery));
                    }

                    strbQuery.Append(string.Format(" AND ({0}) ", string.Join(" OR ", featureVersionJoined)));
                }

                // The vendor, license type, server and additional key filters apply only when no
                // feature list is given; with features, the per-feature clauses carry those
                // criteria instead.
                if (request.Features.IsNullOrEmpty() && !string.IsNullOrWhiteSpace(request.Vendor))
                {
                    strbQuery.Append(" AND jalderen_license_inventory.VENDOR = :vendor ");
                }

                if (request.Features.IsNullOrEmpty() && !request.LicenseTypes.IsNullOrEmpty())
                {
                    strbQuery.Append(" AND LICENSE_TYPE in (:license_types)");
                }

                if (request.Features.IsNullOrEmpty() && !string.IsNullOrWhiteSpace(request.ServerName))
                {
                    strbQuery.Append(" AND jalderen_license_servers.DESCRIPTION = :server ");
                }

                // Each additional key becomes a LIKE '%key%' parameter named f_key0, f_key1… by
                // its position, and the keys are OR'd together.
                if (request.Features.IsNullOrEmpty() && !request.AdditionalKey.IsNullOrEmpty())
                {
                    List<string> parts = new List<string>();
                    foreach(var key in request.AdditionalKey)
                    {
                        string parameterName = "f_key" + parts.Count;
                        featureParameters[parameterName] = "%" + key + "%";
                        parts.Add(string.Format("jalderen_license_inventory.ADDITIONAL_KEY like :{0}", parameterName));
                    }
                    strbQuery.Append(string.Format(" AND ({0}) ", string.Join(" OR ", parts.ToArray())));
                }
                if(!request.ProjectIDS.IsNullOrEmpty())
                {
                    strbQuery.Append(" AND {jalderen_projects}.ID IN (:projectids) ");
                }

                NameValue nameValue = new NameValue()
                {
                    { "jalderen_tmp_levels", Tables.JALDEREN_TMP_LEVELS},
                    { "jalderen_license_servers", Tables.JALDEREN_LICENSE_SERVERS},
                    { "jalderen_license_inventory", Tables.JALDEREN_LICENSE_INVENTORY},
                    { "jalderen_used_licenses_hs", Tables.JALDEREN_USED_LICENSES_HS},
                    { "jalderen_groups", Tables.JALDEREN_GROUPS},
                    { "{jalderen_projects}", Tables.JALDEREN_PROJECTS},
                    { "jalderen_projects_usage", Tables.JALDEREN_PROJECTS_USAGE},
                    { "jalderen_users", Tables.JALDEREN_USERS}
                };
                // The insert, the clamping, the aggregation and the cleanup all run in one session
                // and transaction, so a '#' temporary table stays visible to every step.
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName,false,120))
                {
                    using (session.BeginTransaction())
                    {
                        if (isSQLServer)
                        {
                            CreateSQLServerTmpTable(session);
                        }
                        var query = session.CreateSQLQueryFormat(strbQuery, nameValue);
                        query.SetDateTime("start", request.StartTimeUTC);
                        query.SetDateTime("end", request.EndTimeUTC);
                        query.SetString("key", currentDateKey);
                        // currenttime is the last fallback end for sessions that have no end and
                        // no end candidate.
                        query.SetDateTime("currenttime", request.EndTimeUTC.MinOf(DateTime.UtcNow));
                        foreach (var parameter in featureParameters)
                        {
                            query.SetString(parameter.Key, parameter.Value);
                        }
                        if (request.Features.IsNullOrEmpty() && !string.IsNullOrWhiteSpace(request.Vendor))
                        {
                            query.SetString("vendor", request.Vendor);
                        }
                        if (request.Features.IsNullOrEmpty() && !string.IsNullOrWhiteSpace(request.ServerName))
                        {
                            query.SetString("server", request.ServerName);
                        }

                        if (!request.ProjectIDS.IsNullOrEmpty())
                        {
                            query.SetParameterList("projectids", request.ProjectIDS);
                        }
                        if (request.Features.IsNullOrEmpty() && !request.LicenseTypes.IsNullOrEmpty())
                        {
                            query.SetParameterList("license_types", request.LicenseTypes.Select(l => l.ToString()));
                        }
                        // Runs the INSERT…SELECT; nothing is read back until the rows have been
                        // clamped.
                        query.ExecuteUpdate();

                        // Moves starts before the window up to :start, so only the time inside the
                        // window is counted.
                        query = session.CreateSQLQuery("UPDATE " + Tables.JALDEREN_TMP_LEVELS + " SET START_UTC = :start WHERE START_UTC < :start AND ID = :key");
                        query.SetString("key", currentDateKey);
                        query.SetDateTime("start", request.StartTimeUTC);
                        query.ExecuteUpdate();

                        // Moves ends after the window back to :end. Example: a session 08:00–12:00
                        // in window 09:00–11:00 becomes 09:00–11:00, which is 7200 s or 2.0 hours.
                        query = session.CreateSQLQuery("UPDATE " + Tables.JALDEREN_TMP_LEVELS + " SET END_UTC = :end WHERE END_UTC IS NOT NULL AND END_UTC > :end AND ID = :key");
                        query.SetString("key", currentDateKey);
                        query.SetDateTime("end", request.EndTimeUTC);
                        query.ExecuteUpdate();
                        
                        // The default form subtracts the two dates, casts the result to double and
                        // multiplies by 24. This yields hours where the database returns the
                        // difference in days.
                        var queryStatement = "SELECT PROJECT_ID as ProjectID, MAX(PROJECT_NAME) as ProjectName, SUM(CAST((END_UTC - START_UTC) as double precision))*24.00  as UsageLevel FROM " + Tables.JALDEREN_TMP_LEVELS + " WHERE ID=:key GROUP BY PROJECT_ID";
                        if (SessionProducer.Instance.DBType == "Firebird" || SessionProducer.Instance.DBType == "SQLEXPRESS" ||
                            SessionProducer.Instance.DBType == "SqlServer_WinAuth" || SessionProducer.Instance.DBType == "SqlServer_SQLServerAuth")
                        {
                            // SQL Server and Firebird sum DATEDIFF in seconds and divide by 3600.
                            // Only the SQL Server types read from the '#' table.
                            queryStatement = "SELECT PROJECT_ID as ProjectID, MAX(PROJECT_NAME) as ProjectName, SUM(CAST(DATEDIFF(second, START_UTC, END_UTC) as bigint))/3600.00  as UsageLevel FROM " + (isSQLServer ? "#" : "") + Tables.JALDEREN_TMP_LEVELS + " WHERE ID=:key GROUP BY PROJECT_ID";
                        }
                        else if (SessionProducer.Instance.DBType == "Oracle")
                        {
                            queryStatement = "SELECT PROJECT_ID as ProjectID, MAX(PROJECT_NAME) as ProjectName, ROUND(SUM(sysdate + CAST((END_UTC - START_UTC) as bigint) - sysdate ), 5)*24.00 as UsageLevel FROM " + Tables.JALDEREN_TMP_LEVELS + " WHERE ID=:key GROUP BY PROJECT_ID";
                        }
                        else if (SessionProducer.Instance.DBType == "MySql")
                        {
                            // MySQL sums TIMESTAMPDIFF in seconds and divides by 3600.00 to get
                            // hours.
                            queryStatement = "SELECT PROJECT_ID as ProjectID, MAX(PROJECT_NAME) as ProjectName, (SUM(CAST(TIMESTAMPDIFF(SECOND,START_UTC,END_UTC) as unsigned integer)))/3600.00 as UsageLevel FROM " + Tables.JALDEREN_TMP_LEVELS + " WHERE ID=:key GROUP BY PROJECT_ID";
                        }
                        // The aliases ProjectID, ProjectName and UsageLevel must match
                        // ProjectLevel's property names for AliasToBeanResultTransformer to fill
                        // them.
                        retVal = session.CreateSQLQuery(queryStatement).
                            AddScalar("ProjectID", NHibernateUtil.Int32).
                            AddScalar("ProjectName", NHibernateUtil.String).
                            AddScalar("UsageLevel", NHibernateUtil.Double).
                            SetResultTransformer(new AliasToBeanResultTransformer(typeof(ProjectLevel))).
                            SetString("key", currentDateKey).List<ProjectLevel>();

                        // The tagged rows are deleted only for databases that use the shared
                        // table; on SQL Server the temporary table belongs to the connection.
                        if (!isSQLServer)
                        {
                            query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_TMP_LEVELS + " WHERE ID=:key");
                            query.SetString("key", currentDateKey);
                            query.ExecuteUpdate();
                        }
                    }
                }
            } catch (Exception ex)
            {
                // Features are logged through string.Join, so each feature appears as its ToString
                // text.
                _logger.Error(string.Format("Error querying project levels of" +
                    " features: {0}, vendor: {1}, server: {2}. Start date (utc): {3} End date (utc): {4}",
                    request.Features != null ? string.Join(", ", request.Features) : "none", request.Vendor, request.ServerName,
                    request.StartTimeUTC.ToString("G"), request.EndTimeUTC.ToString("G")), ex);
            }
            return retVal;
        }
    }
}
