/*
 * Reports license usage hours for Active Directory groups, finds stored license sessions that
 * overlap a candidate session, and lists past sessions of one feature. GetADGroupsUsage first
 * writes every group/user pair into a temporary table under a per-call key in its own session. It
 * then builds one dialect-specific SQL statement from up to three derived tables: the groups'
 * usage, the usage of all sessions, and the hours the inventory makes available. It reads the rows
 * back into ADGroupUsage objects. The other two methods build NHibernate QueryOver criteria and
 * return the matched history rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using NHibernate.Criterion;
using NHibernate.Loader.Criteria;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using System.Text;
using System.Data;
using NHibernate;
using System.Collections;
using NHibernate.Util;
using NHibernate.SqlCommand;
using NHibernate.SqlTypes;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        /// <summary>
        /// Returns one row per group, or per group and each requested Server/Vendor/Feature
        /// combination, with usage hours clipped to the [startTimeUTC, endTimeUTC] window. The
        /// recognised aggregation entries are exactly "Server", "Vendor" and "Feature", matched by
        /// ordinary string equality. Any non-empty list also adds the total-usage and
        /// total-available columns and the percentages derived from them.
        /// </summary>
        internal IList<ADGroupUsage> GetADGroupsUsage(DateTime startTimeUTC, DateTime endTimeUTC, List<ADUsersGroup> groups,
                    LinkedList<string> aggregation)
        {
            // The key is the local time down to millionths of a second. It tags this call's rows
            // in the temporary table so the final query can filter on it.
            string key = DateTime.Now.ToString("ddMMyyyyHHmmssffffff");

            //first insert group names and users to temp table
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // One insert statement runs for each user of each group. A user in two groups is
                // stored twice and so counts toward both groups. A group with no users adds no
                // rows and therefore never appears in the result.
                foreach (var group in groups)
                {
                    foreach (var user in group.Users)
                    {
                        // The table name is concatenated, while the key, group name and user name
                        // are bound as parameters.
                        ISQLQuery insertTmpUserQuery = session.CreateSQLQuery("insert into " + Tables.JALDEREN_TMP_AD_GRP_USRS + " (ID, GROUP_NAME, USER_NAME) values(:key, :groupName , :userName  )");
                        insertTmpUserQuery.SetString("key", key);
                        insertTmpUserQuery.SetString("groupName", group.Name);
                        insertTmpUserQuery.SetString("userName", user);


                        // These inserts run in a session that is disposed before the report query
                        // opens a new session of its own.
                        insertTmpUserQuery.ExecuteUpdate();
                    }
                }
            }
            

            // The result list stays empty when the query returns no rows.
            IList<ADGroupUsage> groupUsage = new List<ADGroupUsage>();

            StringBuilder sbSqlUsageByName = new StringBuilder();

            // A null or empty aggregation list gives the plain form: only GroupName and Usage are
            // selected from the group subquery, with no joins.
            bool doAggregation = aggregation != null && aggregation.Count > 0;

            //columns names for group by
            string columnNamesForGroupBy = "";

            // These three flags drive every later step in parallel: the outer column list, the
            // GROUP BY list, each subquery's select list and the join conditions.
            bool aggregateByServer = aggregation != null && aggregation.Contains("Server");
            bool aggregateByVendor = aggregation != null && aggregation.Contains("Vendor");
            bool aggregateByFeature = aggregation != null && aggregation.Contains("Feature");

            // Outer column order is fixed: 0 GroupName, 1 Usage, then with aggregation 2
            // Total_Usage and 3 TOTAL_MAY_USE. The reading loop depends on this order.
            sbSqlUsageByName.Append(" select ");
            sbSqlUsageByName.Append(" GroupQuery.GroupName, ");
            sbSqlUsageByName.Append(" GroupQuery.Usage ");

            if (doAggregation)
            {
                sbSqlUsageByName.Append(", TotalUsageQuery.Total_Usage, ");
                sbSqlUsageByName.Append(" TOTAL_MAY_USE ");
            }


            // Optional columns start at index 4, after the four fixed ones, and take the next free
            // index in Server, Vendor, Feature order. For example, with Vendor and Feature
            // requested, vendorIndex is 4 and featureIndex is 5, and serverIndex stays -1.
            var fieldIndex = 4;
            var serverIndex = -1;
            var vendorIndex = -1;
            var featureIndex = -1;
            if (doAggregation)
            {
                if (aggregateByServer)
                {
                    //firebird need fetch index start from zero
                    aggregateByServer = true;
                    // The subqueries carry the server ID, so the outer query shows the server's
                    // DESCRIPTION from the servers table joined at the end.
                    sbSqlUsageByName.Append(", srv.DESCRIPTION as Server ");
                    serverIndex = fieldIndex;
                    fieldIndex++;
                    // This GROUP BY list is shared by all three subqueries. Its names
                    // (LICENSE_SERVER_ID, Vendor, NAME) are underlying column names, not the
                    // aliases Server and Feature.
                    columnNamesForGroupBy += "  LICENSE_SERVER_ID ";
                }
                if (aggregateByVendor)
                {
                    //firebird need fetch index start from zero
                    aggregateByVendor = true;
                    sbSqlUsageByName.Append(", HoursAvailableOnTime.VENDOR as Vendor ");
                    vendorIndex = fieldIndex;
                    fieldIndex++;
                    if (columnNamesForGroupBy.Length > 0)
                    {
                        columnNamesForGroupBy += " , ";
                    }
                    // A separating comma is added only when an earlier column is already in the
                    // list, so the list never starts with a comma.
                    columnNamesForGroupBy += " Vendor ";
                }

                if (aggregation.Contains("Feature"))
                {
                    //firebird need fetch index start from zero
                    aggregateByFeature = true;
                    sbSqlUsageByName.Append(", HoursAvailableOnTime.Feature as Feature ");
                    featureIndex = fieldIndex;
                    fieldIndex++;
                    if (columnNamesForGroupBy.Length > 0)
                    {
                        columnNamesForGroupBy += " , ";
                    }
                    // NAME is the inventory column that each subquery exposes under the alias
                    // Feature.
                    columnNamesForGroupBy += " NAME ";
                }
            }

            // With aggregation the FROM clause becomes TotalUsageQuery inner join
            // HoursAvailableOnTime on ..., inner join GroupQuery on ... and, for Server, inner
            // join the servers table. Each fragment below ends with the keyword that the next
            // fragment needs.
            sbSqlUsageByName.Append(" from ");

          
            StringBuilder sbSqlTotalAVailable = new StringBuilder();
            StringBuilder tempSB1 = new StringBuilder();

            // TotalUsageQuery sums the clipped hours of all sessions in the window, whatever their
            // user, split only by the requested aggregation columns.
            if (doAggregation)
            {
                tempSB1.Append(" ( ");
                tempSB1.Append(" select ");

                //JALDEREN-2148
                if (SessionProducer.Instance.DBType == "Firebird")
                {
                    // Each session is clipped to the window by taking the later of the two starts
                    // and the earlier of the two ends. For example, a session from 08:00 to 12:00
                    // with a window of 10:00 to 18:00 counts 7200 seconds, which is 2 hours.
                    // Multiplying by 1.000 makes the division by 3600 non-integer.
                    tempSB1.Append(" sum (datediff(second,");
                    tempSB1.Append("IIF(l.START_TIME_UTC > :startTime , l.START_TIME_UTC, :startTime )");
                    tempSB1.Append(" , IIF(l.END_TIME_UTC < :endTime, l.END_TIME_UTC, :endTime)");
                    tempSB1.Append("))*1.000/3600  as Total_Usage  ");
                }
                else if (SessionProducer.Instance.DBType == "SQLEXPRESS"
                || SessionProducer.Instance.DBType == "SqlServer_WinAuth"
                || SessionProducer.Instance.DBType == "SqlServer_SQLServerAuth"
                )
                {
                    //JALDEREN-2156 JALDEREN-2157 JALDEREN-2158 JALDEREN-2161
                    tempSB1.Append(" sum (datediff(second, ");
                    // The SQL Server dialects express the same clipping with CASE, because they
                    // use CASE in place of IIF.
                    tempSB1.Append(" CASE WHEN l.START_TIME_UTC  > :startTime THEN l.START_TIME_UTC ELSE :startTime END ");
                    tempSB1.Append(" , CASE WHEN l.END_TIME_UTC  < :endTime THEN l.END_TIME_UTC ELSE :endTime END");
                    tempSB1.Append("))*1.000/3600  as Total_Usage ");
                }
                else if (SessionProducer.Instance.DBType == "Oracle")
                {
                    //JALDEREN-2156 JALDEREN-2157 JALDEREN-2158
                    tempSB1.Append(" round ( sum  ");
                    // On Oracle, subtracting two dates gives days. Adding to and removing sysdate
                    // keeps the expression a date difference; the sum is rounded to 5 places and
                    // then multiplied by 24.
                    tempSB1.Append("(sysdate + ( ");
                    tempSB1.Append("(CASE WHEN l.END_TIME_UTC < :endTime THEN l.END_TIME_UTC ELSE :endTime END) - ");
                    tempSB1.Append("( CASE WHEN l.START_TIME_UTC  > :startTime THEN l.START_TIME_UTC ELSE :startTime END)");
                    tempSB1.Append(")  - sysdate )");
                    tempSB1.Append(",5)*24  as Total_Usage ");
                }
                else if (SessionProducer.Instance.DBType == "MySql")
                {
                    // MySql uses TIMESTAMPDIFF and IF for the same seconds-to-hours calculation.
                    tempSB1.Append("sum(TIMESTAMPDIFF(second, ");
                    tempSB1.Append("IF (l.START_TIME_UTC  > :startTime , l.START_TIME_UTC , :startTime) ,");
                    tempSB1.Append("IF (l.END_TIME_UTC  < :endTime , l.END_TIME_UTC , :endTime ");
                    tempSB1.Append("))*1.000/3600.00) as Total_Usage");
                }
                // Each aggregation column is aliased Server, Vendor or Feature so that the join
                // conditions below can refer to it by the same name in every subquery.
                if (aggregateByServer)
                {
                    tempSB1.Append(", lic.LICENSE_SERVER_ID as Server   ");
                }
                if (aggregateByVendor)
                {
                    tempSB1.Append(", lic.VENDOR as Vendor   ");
                }
                if (aggregateByFeature)
                {
                    tempSB1.Append(", lic.NAME as Feature ");
                }

                tempSB1.Append(" from   ");
                // Sessions are tied to their inventory row through LICENSE_ID so they can be
                // grouped by the inventory's server, vendor and name.
                tempSB1.Append(" " + Tables.JALDEREN_USED_LICENSES_HS + " l  ");
                tempSB1.Append(" inner join " + Tables.JALDEREN_LICENSE_INVENTORY + " lic " +
                               " on l.LICENSE_ID =  lic.ID   ");
                tempSB1.Append(" where  ");
                // The window test is inclusive at both ends, so a session that only touches the
                // window is kept and adds zero hours.
                tempSB1.Append(" (l.START_TIME_UTC <= :endTime)  ");
                tempSB1.Append(" and (l.END_TIME_UTC >= :startTime) ");


                // Without any recognised aggregation column, the subquery has no GROUP BY and
                // collapses to a single total row.
                if (columnNamesForGroupBy.Length > 0)
                {
                    tempSB1.Append(" group by  " + columnNamesForGroupBy);
                }
                // The alias TotalUsageQuery is what the outer select and the join conditions refer
                // to.
                tempSB1.Append(" ) TotalUsageQuery ");
                tempSB1.Append(" inner join  ");

                _logger.Debug("GetADGroupsUsage sqlTotalUsage :" + tempSB1.ToString());
                // The usage fragment is appended before the available-hours fragment because the
                // FROM clause reads left to right.
                sbSqlUsageByName.Append(tempSB1.ToString());



                // HoursAvailableOnTime sums, for each inventory row active in the window, its
                // clipped hours multiplied by QUANTITY. For example, 10 licenses available for 4
                // hours of the window give 40.
                sbSqlTotalAVailable.Append(" ( ");
                sbSqlTotalAVailable.Append(" select ");

                //JALDEREN-2148
                if (SessionProducer.Instance.DBType == "Firebird")
                {
                    // A null DATE_TO_UTC makes the comparison false, so the clipped end falls back
                    // to :endTime and the row counts up to the end of the window.
                    sbSqlTotalAVailable.Append(" sum( datediff(second, ");
                    sbSqlTotalAVailable.Append(" IIF(li.DATE_FROM_UTC > :startTime  , li.DATE_FROM_UTC , :startTime )");
                    sbSqlTotalAVailable.Append(" ,  IIF(li.DATE_TO_UTC < :endTime, li.DATE_TO_UTC, :endTime)");
                    sbSqlTotalAVailable.Append(" )*1.000/3600*li.QUANTITY   ) TOTAL_MAY_USE ");
                }
                else if (SessionProducer.Instance.DBType == "SQLEXPRESS"
                || SessionProducer.Instance.DBType == "SqlServer_WinAuth"
                || SessionProducer.Instance.DBType == "SqlServer_SQLServerAuth"
                )
                {
                    //JALDEREN-2156 JALDEREN-2157 JALDEREN-2158 JALDEREN-2161
                    sbSqlTotalAVailable.Append(" sum (datediff(second, ");
                    sbSqlTotalAVailable.Append(" CASE WHEN li.DATE_FROM_UTC  > :startTime THEN li.DATE_FROM_UTC ELSE :startTime END ");
                    sbSqlTotalAVailable.Append(" , CASE WHEN li.DATE_TO_UTC  < :endTime THEN li.DATE_TO_UTC ELSE :endTime END");
                    sbSqlTotalAVailable.Append(")*1.000/3600 *li.QUANTITY) as TOTAL_MAY_USE ");
                }
                else if (SessionProducer.Instance.DBType == "Oracle")
                {
                    //JALDEREN-2156 JALDEREN-2157 JALDEREN-2158
                    sbSqlTotalAVailable.Append(" round ( sum  ");
                    // Here QUANTITY multiplies each row's day difference inside the sum, before
                    // the rounding to 5 places and the multiplication by 24.
                    sbSqlTotalAVailable.Append("((sysdate + ( ");
                    sbSqlTotalAVailable.Append("(CASE WHEN li.DATE_TO_UTC < :endTime THEN li.DATE_TO_UTC ELSE :endTime END) - ");
                    sbSqlTotalAVailable.Append("( CASE WHEN li.DATE_FROM_UTC  > :startTime THEN li.DATE_FROM_UTC ELSE :startTime END)");
                    sbSqlTotalAVailable.Append(")  - sysdate) * li.QUANTITY )");
                    sbSqlTotalAVailable.Append(",5)*24  as TOTAL_MAY_USE ");
                }
                else if (SessionProducer.Instance.DBType == "MySql")
                {
                    sbSqlTotalAVailable.Append("sum(TIMESTAMPDIFF(second, ");
                    sbSqlTotalAVailable.Append("IF (li.DATE_FROM_UTC  > :startTime , li.DATE_FROM_UTC , :startTime) ,");
                    sbSqlTotalAVailable.Append("IF (li.DATE_TO_UTC  < :endTime , li.DATE_TO_UTC , :endTime ");
                    sbSqlTotalAVailable.Append("))*1.000/3600.00*li.QUANTITY ) as TOTAL_MAY_USE");
                }
                if (aggregateByServer)
                {
                    sbSqlTotalAVailable.Append(" , li.LICENSE_SERVER_ID as Server  ");
                }
                if (aggregateByVendor)
                {
                    sbSqlTotalAVailable.Append(", li.VENDOR Vendor ");
                }
                if (aggregateByFeature)
                {
                    sbSqlTotalAVailable.Append(", li.NAME as Feature ");
                }

                // Unlike the usage subqueries, this one reads only the inventory table, so it
                // counts capacity whether or not it was used.
                sbSqlTotalAVailable.Append(" from " + Tables.JALDEREN_LICENSE_INVENTORY + " li ");
                sbSqlTotalAVailable.Append(" where  ");
                sbSqlTotalAVailable.Append(" li.DATE_FROM_UTC <=  :endTime ");
                // Inventory rows with no end date are treated as still open and are included.
                sbSqlTotalAVailable.Append(" and (li.DATE_TO_UTC >= :startTime OR li.DATE_TO_UTC IS NULL) ");


                // The same GROUP BY list is used, so the rows here match TotalUsageQuery
                // one-to-one on the aggregation columns.
                if (columnNamesForGroupBy.Length > 0)
                {
                    sbSqlTotalAVailable.Append(" group by  " + columnNamesForGroupBy);
                }
                // The ON clause for joining TotalUsageQuery follows directly after this alias.
                sbSqlTotalAVailable.Append(" ) HoursAvailableOnTime ");
                sbSqlTotalAVailable.Append(" on  ");

                // Conditions are joined with "and" in Server, Vendor, Feature order, matching only
                // the columns that were actually selected.
                StringBuilder joinSb = new StringBuilder();
                if (aggregateByServer)
                {
                    joinSb.Append(" TotalUsageQuery.Server = HoursAvailableOnTime.Server  ");
                }
                if (aggregateByVendor)
                {
                    if (joinSb.Length > 0)
                    {
                        joinSb.Append(" and ");
                    }
                    joinSb.Append(" TotalUsageQuery.Vendor = HoursAvailableOnTime.Vendor  ");
                }
                if (aggregateByFeature)
                {
                    if (joinSb.Length > 0)
                    {
                        joinSb.Append(" and ");
                    }
                    joinSb.Append(" TotalUsageQuery.Feature = HoursAvailableOnTime.Feature  ");
                }

                sbSqlTotalAVailable.Append(joinSb.ToString());
                // The trailing inner join opens the slot for GroupQuery, which is always appended
                // next.
                sbSqlTotalAVailable.Append(" inner join  ");

                _logger.Debug("GetADGroupsUsage sqlTotalAVailable :" + sbSqlTotalAVailable);
                sbSqlUsageByName.Append(sbSqlTotalAVailable.ToString());
            }

            

            // GroupQuery computes each group's clipped usage hours from the temporary group/user
            // rows, and is present with and without aggregation.
            sbSqlUsageByName.Append(" ( ");
            sbSqlUsageByName.Append(" select ");
            sbSqlUsageByName.Append(" g.GROUP_NAME as GroupName ,   ");
            

            //JALDEREN-2148
            if (SessionProducer.Instance.DBType == "Firebird")
            {
                // This is the same clipping formula as TotalUsageQuery, restricted here to
                // sessions whose user belongs to a listed group.
                sbSqlUsageByName.Append(" sum (datediff(second,");
                sbSqlUsageByName.Append("IIF(l.START_TIME_UTC > :startTime , l.START_TIME_UTC, :startTime )");
                sbSqlUsageByName.Append(" , IIF(l.END_TIME_UTC < :endTime, l.END_TIME_UTC, :endTime)");
                sbSqlUsageByName.Append("))*1.000/3600   as Usage  ");
            }
            else if (SessionProducer.Instance.DBType == "SQLEXPRESS"
                || SessionProducer.Instance.DBType == "SqlServer_WinAuth"
                || SessionProducer.Instance.DBType == "SqlServer_SQLServerAuth"
                )
            {
                //JALDEREN-2156 JALDEREN-2157 JALDEREN-2158 JALDEREN-2161
                sbSqlUsageByName.Append(" sum (datediff(second, ");
                sbSqlUsageByName.Append(" CASE WHEN l.START_TIME_UTC  > :startTime THEN l.START_TIME_UTC ELSE :startTime END ");
                sbSqlUsageByName.Append(" , CASE WHEN l.END_TIME_UTC  < :endTime THEN l.END_TIME_UTC ELSE :endTime END");
                sbSqlUsageByName.Append("))*1.000/3600  as Usage ");
            }
            else if (SessionProducer.Instance.DBType == "Oracle")
            {
                //JALDEREN-2156 JALDEREN-2157 JALDEREN-2158
                sbSqlUsageByName.Append(" round ( sum  ");
                sbSqlUsageByName.Append("(sysdate + ( ");
                sbSqlUsageByName.Append("(CASE WHEN l.END_TIME_UTC < :endTime THEN l.END_TIME_UTC ELSE :endTime END) - ");
                sbSqlUsageByName.Append("( CASE WHEN l.START_TIME_UTC  > :startTime THEN l.START_TIME_UTC ELSE :startTime END)");
                sbSqlUsageByName.Append(")  - sysdate )");
                // This branch multiplies the day fraction by 24, so Usage is in hours here,
                // like the two subqueries above.
                sbSqlUsageByName.Append(",5)*24  as Usage ");
            }
            else if (SessionProducer.Instance.DBType == "MySql")
            {
                sbSqlUsageByName.Append("sum(TIMESTAMPDIFF(second, ");
                sbSqlUsageByName.Append("IF (l.START_TIME_UTC  > :startTime , l.START_TIME_UTC , :startTime) ,");
                sbSqlUsageByName.Append("IF (l.END_TIME_UTC  < :endTime , l.END_TIME_UTC , :endTime ");
                // USAGE is a reserved word on MySql, so the alias is quoted.
                sbSqlUsageByName.Append("))*1.000/3600.00) as `Usage` ");
            }
            // Aggregation columns are added with the same aliases, so GroupQuery can be joined to
            // HoursAvailableOnTime below.
            if (aggregateByServer)
            {
                sbSqlUsageByName.Append(", lic.LICENSE_SERVER_ID as Server   ");
            }
            if (aggregateByVendor)
            {
                sbSqlUsageByName.Append(", lic.VENDOR as Vendor   ");
            }
            if (aggregateByFeature)
            {
                sbSqlUsageByName.Append(", lic.NAME as Feature ");
            }

            //JALDEREN-3244 In case of FloatingToNamed license some times inventory history not sync with my inventory
            sbSqlUsageByName.Append(" from  " + Tables.JALDEREN_TMP_AD_GRP_USRS + " g  ");
            // Names in the temporary table must equal USER_NAME exactly. A user with no matching
            // row in the users table adds nothing.
            sbSqlUsageByName.Append(" inner join " + Tables.JALDEREN_USERS + " u on g.USER_NAME =  u.USER_NAME   ");
            sbSqlUsageByName.Append(" inner join " + Tables.JALDEREN_USED_LICENSES_HS + " l   on " +
                                    " u.ID = l.USER_ID   ");
            sbSqlUsageByName.Append(" inner join " + Tables.JALDEREN_LICENSE_INVENTORY + " lic " +
                           " on l.LICENSE_ID =  lic.ID   ");

            sbSqlUsageByName.Append(" where  ");
            // Only the rows this call inserted under its own key are read. User names are matched
            // to JALDEREN_USERS by exact USER_NAME.
            sbSqlUsageByName.Append(" ( g.ID = :key )  ");
            sbSqlUsageByName.Append(" and ");
            // This is the same inclusive overlap test as in the other subqueries, so all three
            // measure the same window.
            sbSqlUsageByName.Append(" (l.START_TIME_UTC <= :endTime)  ");
            sbSqlUsageByName.Append(" and (l.END_TIME_UTC >= :startTime) ");

            // Grouping always starts with the group name and then adds the aggregation columns,
            // giving one row per group and combination.
            sbSqlUsageByName.Append(" group by g.GROUP_NAME  ");
            if (aggregation != null && columnNamesForGroupBy.Length > 0)
            {
                sbSqlUsageByName.Append(" ,  " + columnNamesForGroupBy);
            }

            // Without aggregation the statement ends here, as a select over GroupQuery alone.
            sbSqlUsageByName.Append(" ) GroupQuery ");

            StringBuilder joinSb2 = new StringBuilder();

            // GroupQuery is joined only to HoursAvailableOnTime, which is already tied to
            // TotalUsageQuery. These conditions use Feature, Server, Vendor order, which does not
            // affect the result.
            if (doAggregation)
            {
                sbSqlUsageByName.Append(" on  ");
                if (aggregateByFeature)
                {
                    joinSb2.Append(" HoursAvailableOnTime.Feature = GroupQuery.Feature ");
                }

                if (aggregateByServer)
                {
                    if (joinSb2.Length > 0)
                    {
                        joinSb2.Append(" and ");
                    }
                    joinSb2.Append(" HoursAvailableOnTime.Server = GroupQuery.Server ");
                }
                if (aggregateByVendor)
                {
                    if (joinSb2.Length > 0)
                    {
                        joinSb2.Append(" and ");
                    }
                    joinSb2.Append(" HoursAvailableOnTime.Vendor = GroupQuery.Vendor ");
                }
                sbSqlUsageByName.Append(joinSb2);

                // The server join is last so that srv.DESCRIPTION, selected in the outer column
                // list, can be resolved.
                if (aggregateByServer)
                {
                    sbSqlUsageByName.Append(" inner join " + Tables.JALDEREN_LICENSE_SERVERS + " srv"+
                                            "  on HoursAvailableOnTime.Server =  srv.ID   ");
                }
            }

        

            // A fresh session runs the report. The key links it to the rows that the first session
            // inserted.
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    // The same :startTime and :endTime parameters are bound once and used by every
                    // subquery that references them.
                    ISQLQuery sqlQuery = session.CreateSQLQuery(sbSqlUsageByName.ToString());
                    sqlQuery.SetString("key", key);
                    sqlQuery.SetDateTime("startTime", startTimeUTC);
                    sqlQuery.SetDateTime("endTime", endTimeUTC);
                    // Every row comes back as an object array in the outer column order fixed
                    // above.
                    IList<object[]> sqlResults = sqlQuery.List<object[]>();
                    foreach (object[] row in sqlResults)
                    {
                        ADGroupUsage adGroupUsage = null;
                        if (doAggregation)
                        {
                            //Total columns are selected only when aggregation is requested
                            decimal usage = decimal.Round(decimal.Parse(row[1].ToString()), 4, MidpointRounding.AwayFromZero);
                            // Column 2 is the window usage of all sessions for the same
                            // combination, not only the groups' usage.
                            decimal total_avail = decimal.Round(decimal.Parse(row[2].ToString()), 4, MidpointRounding.AwayFromZero);
                            // Column 3 is the available hours weighted by quantity, taken from the
                            // inventory subquery.
                            decimal totalMayUse = decimal.Round(decimal.Parse(row[3].ToString()), 4, MidpointRounding.AwayFromZero);
                            //JALDEREN-2147
                            decimal rawPercents = total_avail == 0 ? -1 : decimal.Round(usage * 100 / total_avail, 4,
                                MidpointRounding.AwayFromZero);
                            // The first percentage is group usage over total usage, and the second
                            // is group usage over available hours, each rounded to 4 places away
                            // from zero. For example, usage 3, total usage 12 and available 40
                            // give 25 and 7.5. A zero divisor gives -1.
                            adGroupUsage = new ADGroupUsage(row[0].ToString().Trim(),
                                usage,
                            total_avail,
                            //-1 means N\A
                            rawPercents,
                            totalMayUse,
                            totalMayUse == 0 ? -1 : decimal.Round(usage * 100 / totalMayUse, 4,
                                MidpointRounding.AwayFromZero),
                            aggregateByServer ? row[serverIndex].ToString().Trim() : "N\\A", aggregateByVendor ? row[vendorIndex].ToString().Trim() : "N\\A",
                            aggregateByFeature ? row[featureIndex].ToString().Trim() : "N\\A");
                        }
                        else
                        {
                            // Without aggregation only two columns come back, so the derived
                            // values are set to -1 (shown as N\A) and the texts to "N\A". The
                            // Usage column is already computed in hours on every engine.
                            adGroupUsage = new ADGroupUsage(row[0].ToString().Trim(), decimal.Round(decimal.Parse(row[1].ToString()), 4, MidpointRounding.AwayFromZero), -1,
                                -1, -1, -1, "N\\A", "N\\A", "N\\A");
                        }


                        // Rows are added in the order the database returns them, since the
                        // statement has no ORDER BY.
                        groupUsage.Add(adGroupUsage);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while running or reading the query is logged and rethrown, so no
                    // partial list is returned.
                    _logger.Error("failed execute GetADGroupsUsage query ", ex);
                    throw;
                }
            }

            // Rows in the temporary table are not removed by this method.
            return groupUsage;
        }

        /// <summary>
        /// Finds stored sessions that overlap the candidate in time, with both ends inclusive, and
        /// match its license, user, workstation and license count. When FeatureIsAccurate is '1'
        /// the license must be the same; otherwise it is matched by feature name only.
        /// </summary>
        public IList<LicenseInUseHS> GetCrossingSessions(LicenseInUseHS candidateSession)
        {
            IList<LicenseInUseHS> usedLicenses = null;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                LicenseInUseHS licInUseAlias = null;

                //no strict comparenting by server
                var q = session.QueryOver(() => licInUseAlias).Where(l => l.StartTime <= candidateSession.EndTime)
                    .And(l => l.EndTime >= candidateSession.StartTime);

                // Only the character '1' selects exact matching. Any other value falls back to
                // matching by name.
                if (candidateSession.FeatureIsAccurate == '1')
                {
                    q = q.Where(l => l.ParentLicense == candidateSession.ParentLicense);
                }
                else
                {
                    //aggregated features serverside 
                    License licenseAlias = null;

                    // The join to the parent license makes its Name available, so sessions on any
                    // license with the same name match.
                    q = q.JoinAlias(() => licInUseAlias.ParentLicense, () => licenseAlias)
                    .Where(() => licenseAlias.Name == candidateSession.ParentLicense.Name);
                }

                // User and license count must be equal. The candidate's workstation is lower-cased
                // before the comparison, and the stored value is not.
                q = q.Where(l => l.LicenseUser == candidateSession.LicenseUser)
                      //Note! PC name should be compared in lower case, because in used_licenses it always stored in lower case, for few engines
                      .And(l => l.Workstation == candidateSession.Workstation.ToLower())
                    .And(l => l.NumOfLicenses == candidateSession.NumOfLicenses);

               // The query runs while the session is still open, and the list is returned after
               // the session is disposed.
               usedLicenses =  q.List();
                
            }

            return usedLicenses;
        }




        /// <summary>
        /// Returns the start, end and license count of each session of the given feature that
        /// overlaps the window, with both ends inclusive. Type and additional-key filters apply
        /// only when their lists are non-empty.
        /// </summary>
        internal IList<LicenseSession> GetHistoricSessions(DateTime startTimeUTC, DateTime endTimeUTC, License feature, List<LicenseTypes> licenseTypes = null
            , List<String> additionalKey = null)
        {

            IList<LicenseSession> usedLicenses = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // The criteria are built on one QueryOver instance, and each Where call adds its
                // restriction to it.
                var licInUseQuery = session.QueryOver<LicenseInUseHS>();
                LicenseSession licenseSession = null;
                // The projection aliases must equal the LicenseSession property names, because
                // AliasToBean fills the objects by those names.
                licInUseQuery.SelectList(list => list
                    .Select(l => l.StartTime).WithAlias(() => licenseSession.StartTimeUTC)
                    .Select(l => l.EndTime).WithAlias(() => licenseSession.EndTimeUTC)
                    .Select(l => l.NumOfLicenses).WithAlias(() => licenseSession.NumOfLicenses))
                    .Where(l => l.StartTime <= endTimeUTC)
                    .And(l => l.EndTime >= startTimeUTC)
                    .And(l => l.ParentLicense == feature);

                // A null or empty type list adds no restriction, so sessions of every license type
                // are returned.
                if (licenseTypes != null && licenseTypes.Count > 0)
                    licInUseQuery.Where(l => l.ParentLicense.LicenseType.IsIn(licenseTypes));

                // The additional-key filter likewise applies only to a non-empty list and is
                // combined with the other conditions by AND.
                if (additionalKey != null && additionalKey.Count > 0)
                    licInUseQuery.Where(l => l.ParentLicense.AdditionalKey.IsIn(additionalKey));


                // Each projected row becomes a LicenseSession holding only the three selected
                // values.
                usedLicenses = licInUseQuery.TransformUsing(Transformers.AliasToBean<LicenseSession>()).List<LicenseSession>();
            }

            return usedLicenses;
        }
    }
}
