/*
 * Static helpers that turn SQL against a Firebird license-tracking database into value objects,
 * counts and report tables for the server logic. Most methods take an iDataAccess from the caller
 * and run one or more SELECT, INSERT or DELETE statements through it. GetAgentFromDB,
 * GetProductsInUse and GetLicenseServerStatus instead open their own FirebirdDataAccess from the
 * db_location setting. The queries work over three tables: open license sessions in
 * JALDEREN_USED_LICENSES, finished ones in JALDEREN_USED_LICENSES_HS, and the license inventory,
 * whose rows are valid between DATE_FROM and DATE_TO. Time bounds are sent as text in the general
 * "G" format and cast to timestamps inside each query, and timestamp differences come back as
 * days, which the usage and efficiency methods add up. Several list methods return null rather
 * than an empty list when nothing is found.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuadeVex.BravaTia.Server.Data;
using QuadeVex.BravaTia.Server.VO;
using System.Data;
using QuadeVex.BravaTia.Shared;
using QuadeVex.BravaTia.Server.Enums;
using QuadeVex.BravaTia.Server.Logic;

namespace QuadeVex.BravaTia.Server.Logic
{
    /// <summary>
    /// Keeps no state apart from the shared logger, so calls do not affect one another; each method
    /// builds its own SQL and reads result rows by column name.
    /// </summary>
    internal static class DAL
    {
        #region Fields

        /// <summary>
        /// Shared by every method; log entries from these helpers are written under the logger
        /// obtained for the UIListener type, not for DAL.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(UIListener));

        #endregion

        /// <summary>
        /// Doubles single quotes so a value can be placed inside an SQL string literal.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            // Null stays null; otherwise each single quote becomes two, so ab'c becomes ab''c,
            // which SQL reads back as ab'c inside '...'. Used by the methods that build literal
            // SQL text instead of passing parameters.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Accepts agent name and finds it in DB. Converts it to VO and returns. Null if not found.
        /// </summary>
        /// <param name="agentName"></param>
        /// <returns></returns>
        public static Agent GetAgentFromDB(string agentName)
        {
            // Stays null unless exactly one row matches, so a host that is missing and a host
            // listed more than once both give null.
            Agent agent = null;

            const string FIREBIRD_PATH_IN_DEFAULTS = "db_location";
            // get path from defaults
            string fileOnServer = Properties.Settings.Default[FIREBIRD_PATH_IN_DEFAULTS] as string;
            // The database location comes from the db_location application setting; this method
            // builds its own data access object instead of taking one from the caller.
            iDataAccess da = new FirebirdDataAccess(fileOnServer);

            // HOSTNAME is compared exactly, so the case must match the stored value, unlike
            // ComputerExists, which lowers both sides.
            string queryString = @"SELECT IP, LAST_HEARTBIT, USER_IDLE_TIME FROM JALDEREN_COMPUTERS WHERE HOSTNAME=@hostname";
            string[] parameters = { "@hostname" };
            string[] values = { agentName };
            System.Data.DataTable dtAgent = da.SelectDB(queryString, parameters, values);

            if ((dtAgent != null) && (dtAgent.Rows.Count == 1))
            {
                string hostIP = (string)dtAgent.Rows[0]["IP"];
                DateTime lastHeartBit = (DateTime)dtAgent.Rows[0]["LAST_HEARTBIT"];
                double userIdleTime = Convert.ToDouble(dtAgent.Rows[0]["USER_IDLE_TIME"]);
                agent = new Agent(agentName, hostIP);
                agent.RecentAliveTime = lastHeartBit;
                agent.UserIdleTime = userIdleTime;
            }

            return agent;
        }

        /// <summary>
        /// Lists the products linked to one process, together with inventory data and the number of
        /// this process's open sessions per license. Returns null, not an empty list, when no table
        /// comes back or the table has no rows.
        /// </summary>
        public static List<ProductData> GetProcessData(iDataAccess da, int processId)
        {
            List<ProductData> result = null;

            // Grouping is by license_id alone, so every other column is wrapped in max() to
            // satisfy SQL grouping rules. If several products of this process share a license_id,
            // NAME carries the alphabetically greatest product name.
            StringBuilder query = new StringBuilder(@"SELECT jalderen_process_products.license_id, max(jalderen_process_products.product_name) NAME, max(jalderen_license_inventory.vendor) VENDOR, ");
            // count() over the left-joined license_id skips nulls, so a license with no matching
            // open session reports IN_USE 0 rather than 1.
            query.Append("max(jalderen_license_inventory.server) SERVER, max(jalderen_license_inventory.name) LM_NAME, max(jalderen_license_inventory.quantity) QUANTITY, count(jalderen_used_licenses.license_id) IN_USE ");
            // The process filter is repeated in the join condition so that IN_USE counts only
            // sessions of this process. processId is an int, so the appended text holds only
            // digits and an optional minus sign.
            query.Append("FROM (jalderen_process_products left join jalderen_license_inventory on jalderen_process_products.license_id=jalderen_license_inventory.id) left join jalderen_used_licenses on jalderen_process_products.process_id=");
            query.Append(processId.ToString());
            query.Append(" and jalderen_process_products.license_id=jalderen_used_licenses.license_id ");
            query.Append("WHERE jalderen_process_products.process_id=");
            query.Append(processId.ToString());
            query.Append(" GROUP BY jalderen_process_products.license_id");

            System.Data.DataTable processesData = da.SelectDB(query.ToString());

            if (processesData != null)
            {
                for (int i = 0; i < processesData.Rows.Count; i++)
                {
                    int licenseId, quantity, inUse;
                    string name, vendor, licenseName, server;
                    // A null LICENSE_ID means the product has no inventory license; the inventory
                    // columns would be null too, so placeholders are used. GROUP BY puts all null
                    // license ids into one group, so at most one such row appears, carrying the
                    // greatest name.
                    if (!(processesData.Rows[i]["LICENSE_ID"] is DBNull))
                    {
                        licenseId = (int)processesData.Rows[i]["LICENSE_ID"];
                        quantity = (int)processesData.Rows[i]["QUANTITY"];
                        // A count may come back as a 64-bit value, so Convert.ToInt32 is used
                        // where a direct (int) cast on a boxed long would throw.
                        inUse = Convert.ToInt32(processesData.Rows[i]["IN_USE"]);
                        name = (string)processesData.Rows[i]["NAME"];
                        vendor = (string)processesData.Rows[i]["VENDOR"];
                        licenseName = (string)processesData.Rows[i]["LM_NAME"];
                        server = (string)processesData.Rows[i]["SERVER"];
                    }
                    else
                    {
                        // -1 marks the missing license id; quantity and inUse are both 1, so inUse
                        // equals quantity for this entry.
                        licenseId = -1;
                        quantity = 1;
                        inUse = 1;
                        licenseName = "";
                        vendor = "";
                        server = "";
                        name = (string)processesData.Rows[i]["NAME"];
                    }

                    // Convert row to VO
                    ProductData pd = new ProductData(licenseId, name, server, vendor, licenseName, quantity, inUse);

                    // The list is created on the first row, which is why a query with no rows
                    // leaves the result null.
                    if (result == null)
                    {
                        result = new List<ProductData>();
                    }

                    result.Add(pd);
                }
            }

            return result;
        }

        /// <summary>
        /// Counts licenses of one product on one license server that were checked out at the given
        /// moment. It adds finished sessions that spanned that moment to open sessions that had
        /// started by then.
        /// </summary>
        public static int GetNumOfLicensesAtATime(iDataAccess da, string serverName, string productName, DateTime time)
        {
            int result = 0;

            // No use of computing those values for days in the future
            if (time < DateTime.Now)
            {
                // A time not earlier than now skips both queries and returns 0. The history query
                // counts rows where start_time <= time <= end_time, so a session from 09:00 to
                // 11:00 is counted for 10:00 and for 11:00 but not for 11:01.
                StringBuilder query = new StringBuilder(@"select count(jalderen_used_licenses_hs.license_id) ");
                query.Append("from jalderen_used_licenses_hs left join jalderen_license_inventory on  jalderen_used_licenses_hs.license_id=jalderen_license_inventory.id ");
                query.Append("where jalderen_license_inventory.server=@servername and jalderen_license_inventory.name=@productname ");
                query.Append(" and jalderen_used_licenses_hs.start_time <= CAST(@starttime as timestamp) ");
                query.Append("and jalderen_used_licenses_hs.end_time >= CAST(@endtime as timestamp) ");

                string[] param = { "@servername", "@productname", "@starttime", "@endtime" };
                // Both bounds get the same moment. It is sent as text in the current culture's
                // general format and turned into a timestamp by CAST in the query.
                string[] values = { serverName, productName, time.ToString("G"), time.ToString("G") };

                object scalar = da.SelectScalarParameters(query.ToString(), param, values);
                if (scalar != null)
                {
                    // Converted rather than cast, because the count may arrive as a 64-bit value.
                    result = Convert.ToInt32(scalar);
                }

                // Take into account those still running
                query = new StringBuilder(@"select count(jalderen_used_licenses.license_id) ");
                // Open sessions have no end time, so the only test is that they started at or
                // before the moment. Since they are still running, they were also running then.
                query.Append("from jalderen_used_licenses left join jalderen_license_inventory on jalderen_used_licenses.license_id=jalderen_license_inventory.id ");
                query.Append("where jalderen_license_inventory.server=@servername and jalderen_license_inventory.name=@productname ");
                query.Append(" and jalderen_used_licenses.start_time <= CAST(@starttime as timestamp) ");

                string[] param2 = { "@servername", "@productname", "@starttime", "@endtime" };
                string[] values2 = { serverName, productName, time.ToString("G"), time.ToString("G") };
                scalar = da.SelectScalarParameters(query.ToString(), param2, values2);
                if (scalar != null)
                {
                    // Example: 2 finished sessions spanning the moment plus 1 open session started
                    // before it give 3.
                    result += Convert.ToInt32(scalar);
                }
            }

            return result;
        }

        /// <summary>
        /// Produces one entry per day from startTime to endTime inclusive. Days with a row in
        /// JALDEREN_STATISTICS_DAYS get its LICENSE_LEVEL and all other days get 0. The server name
        /// is matched case-insensitively by lowering both sides; the license name must match
        /// exactly.
        /// </summary>
        public static List<LicenseUsageResponse> GetLicenseUsagePerDay(iDataAccess da, string serverName, string productName, DateTime startTime, DateTime endTime)
        {
            List<LicenseUsageResponse> result = new List<LicenseUsageResponse>();

            string queryDays = "SELECT START_DATE, LICENSE_LEVEL FROM JALDEREN_STATISTICS_DAYS WHERE LOWER(LICENSE_SERVER)=@license_server AND LICENSE_NAME=@license_name AND START_DATE>=CAST(@starttime as timestamp) AND START_DATE<=CAST(@endtime as timestamp) ORDER BY START_DATE";
            string[] paramDays = { "@license_server", "@license_name", "@starttime", "@endtime" };
            // The query bounds use only the date parts, but the loop below steps from startTime
            // itself. A row is therefore used only when its START_DATE equals a stepped value
            // exactly, including the time of day.
            string[] valueDays = { serverName.ToLower(), productName, startTime.Date.ToString("G"), endTime.Date.ToString("G") };
            System.Data.DataTable resultDays = da.SelectDB(queryDays, paramDays, valueDays);

            // total is -1 when no table comes back and 0 when it is empty. Either way tDate starts
            // at DateTime.MinValue, which no loop day equals unless startTime is MinValue, so
            // every day gets 0.
            int total = resultDays == null ? -1 : resultDays.Rows.Count; //were statistics found?
            int ctr = 0;
            DateTime tDate = (resultDays == null || total == 0 ? DateTime.MinValue : (DateTime)resultDays.Rows[ctr]["START_DATE"]);
            int licenseLevel = (resultDays == null || total == 0 ? -1 : (int)resultDays.Rows[ctr]["LICENSE_LEVEL"]);

            // Rows arrive ordered by START_DATE and are used one at a time, each only when the
            // current day equals its date. Example: range Jan 1 to Jan 4 with rows Jan 2 (level 5)
            // and Jan 3 (level 7) gives Jan 1→0, Jan 2→5, Jan 3→7, Jan 4→0. A row whose date never
            // equals a loop day is never passed, so the rows after it are never reached either.
            for (DateTime tDay = startTime; tDay <= endTime; tDay = tDay.AddDays(1))
            {
                if (tDate == tDay)
                {
                    // Daily entries leave the second date argument at DateTime.MinValue.
                    result.Add(new LicenseUsageResponse(tDay, DateTime.MinValue, licenseLevel));

                    ctr++;
                    // After the last row, ctr reaches total and tDate keeps the last date. Loop
                    // days only increase, so that date cannot match again and the remaining days
                    // get 0.
                    if (ctr < total)
                    {
                        tDate = (DateTime)resultDays.Rows[ctr]["START_DATE"];
                        licenseLevel = (int)resultDays.Rows[ctr]["LICENSE_LEVEL"];
                    }

                }
                else
                {
                    result.Add(new LicenseUsageResponse(tDay, DateTime.MinValue, 0));
                }
            }

            return result;
        }

        /// <summary>
        /// Works like GetLicenseUsagePerDay, but over JALDEREN_STATISTICS_WEEKS with a step of 7
        /// days.
        /// </summary>
        public static List<LicenseUsageResponse> GetLicenseUsagePerWeek(iDataAccess da, string serverName, string productName, DateTime startTime, DateTime endTime)
        {
            // Both ends are moved by Tools.FirstDayOfWeek, and the end is then pushed one week
            // further. The loop bound is inclusive, so if start maps to S and end to E, the slots
            // are S, S+7, ..., E+7, one more slot than the weeks from S to E. Row dates must equal
            // these slots exactly.
            startTime = Tools.FirstDayOfWeek(startTime);
            endTime = Tools.FirstDayOfWeek(endTime);
            endTime = endTime.AddDays(7);

            List<LicenseUsageResponse> result = new List<LicenseUsageResponse>();

            string queryDays = "SELECT START_DATE, LICENSE_LEVEL FROM JALDEREN_STATISTICS_WEEKS WHERE LOWER(LICENSE_SERVER)=@license_server AND LICENSE_NAME=@license_name AND START_DATE>=CAST(@starttime as timestamp) AND START_DATE<=CAST(@endtime as timestamp) ORDER BY START_DATE";
            string[] paramDays = { "@license_server", "@license_name", "@starttime", "@endtime" };
            string[] valueDays = { serverName.ToLower(), productName, startTime.Date.ToString("G"), endTime.Date.ToString("G") };
            System.Data.DataTable resultDays = da.SelectDB(queryDays, paramDays, valueDays);

            int total = resultDays == null ? -1 : resultDays.Rows.Count; //were statistics found?
            int ctr = 0;
            DateTime tDate = (resultDays == null || total == 0 ? DateTime.MinValue : (DateTime)resultDays.Rows[ctr]["START_DATE"]);
            int licenseLevel = (resultDays == null || total == 0 ? -1 : (int)resultDays.Rows[ctr]["LICENSE_LEVEL"]);

            // Stepping by 7 from S keeps every slot on the same weekday as S.
            for (DateTime tDay = startTime; tDay <= endTime; tDay = tDay.AddDays(7))
            {
                if (tDate == tDay)
                {
                    result.Add(new LicenseUsageResponse(tDay, DateTime.MinValue, licenseLevel));

                    ctr++;
                    if (ctr < total)
                    {
                        tDate = (DateTime)resultDays.Rows[ctr]["START_DATE"];
                        licenseLevel = (int)resultDays.Rows[ctr]["LICENSE_LEVEL"];
                    }

                }
                else
                {
                    result.Add(new LicenseUsageResponse(tDay, DateTime.MinValue, 0));
                }
            }

            return result;
        }

        /// <summary>
        /// Works like GetLicenseUsagePerDay, but over JALDEREN_STATISTICS_MONTHS with a step of one
        /// month.
        /// </summary>
        public static List<LicenseUsageResponse> GetLicenseUsagePerMonth(iDataAccess da, string serverName, string productName, DateTime startTime, DateTime endTime)
        {
            // The end is pushed one month past its adjusted value and the loop bound is inclusive.
            // If start maps to March 1 and end to May 1, endTime becomes June 1 and the slots are
            // March 1, April 1, May 1 and June 1.
            startTime = Tools.FirstDayOfMonth(startTime);
            endTime = Tools.FirstDayOfMonth(endTime);
            endTime = endTime.AddMonths(1);

            List<LicenseUsageResponse> result = new List<LicenseUsageResponse>();

            string queryDays = "SELECT START_DATE, LICENSE_LEVEL FROM JALDEREN_STATISTICS_MONTHS WHERE LOWER(LICENSE_SERVER)=@license_server AND LICENSE_NAME=@license_name AND START_DATE>=CAST(@starttime as timestamp) AND START_DATE<=CAST(@endtime as timestamp) ORDER BY START_DATE";
            string[] paramDays = { "@license_server", "@license_name", "@starttime", "@endtime" };
            string[] valueDays = { serverName.ToLower(), productName, startTime.Date.ToString("G"), endTime.Date.ToString("G") };
            System.Data.DataTable resultDays = da.SelectDB(queryDays, paramDays, valueDays);

            int total = resultDays == null ? -1 : resultDays.Rows.Count; //were statistics found?
            int ctr = 0;
            DateTime tDate = (resultDays == null || total == 0 ? DateTime.MinValue : (DateTime)resultDays.Rows[ctr]["START_DATE"]);
            int licenseLevel = (resultDays == null || total == 0 ? -1 : (int)resultDays.Rows[ctr]["LICENSE_LEVEL"]);

            // When the slots start on the 1st, AddMonths always lands on the 1st of the next
            // month, since that day exists in every month.
            for (DateTime tDay = startTime; tDay <= endTime; tDay = tDay.AddMonths(1))
            {
                if (tDate == tDay)
                {
                    result.Add(new LicenseUsageResponse(tDay, DateTime.MinValue, licenseLevel));

                    ctr++;
                    if (ctr < total)
                    {
                        tDate = (DateTime)resultDays.Rows[ctr]["START_DATE"];
                        licenseLevel = (int)resultDays.Rows[ctr]["LICENSE_LEVEL"];
                    }

                }
                else
                {
                    result.Add(new LicenseUsageResponse(tDay, DateTime.MinValue, 0));
                }
            }

            return result;
        }

        // From DB returns any record earlier then fromTime and later then toTime
        public static int GetLicenseQuantity(iDataAccess da, string serverName, string productName, DateTime fromTime, DateTime toTime)
        {
            int result = 0;

            // Picks an inventory record of the product that was valid over the whole range. It
            // must start strictly before fromTime, and either end strictly after toTime or have no
            // end. A record starting exactly at fromTime is not matched. The server is compared
            // case-insensitively, the name exactly.
            StringBuilder query = new StringBuilder(@"select quantity from jalderen_license_inventory ");
            query.Append("where lower(server)=@servername and name=@productname ");
            query.Append(" and date_from< CAST(@fromtime as timestamp) and (date_to> CAST(@totime as timestamp) or date_to is null) ");

            string[] param = { "@servername", "@productname", "@fromtime", "@totime" };
            string[] values = { serverName.ToLower(), productName, fromTime.ToString("G"), toTime.ToString("G") };

            object scalar = da.SelectScalarParameters(query.ToString(), param, values);
            if (scalar != null)
            {
                // Quantity is unboxed with a direct cast, so the column must come back as a 32-bit
                // int. A null scalar leaves the result at 0.
                result = (int)scalar;
            }

            return result;
        }

        /// <summary>
        /// Returns every open license session with its inventory data, ordered by user name, and
        /// logs each one; returns null when there are none.
        /// </summary>
        public static List<ProductInUse> GetProductsInUse()
        {
            List<ProductInUse> result = null;

            const string FIREBIRD_PATH_IN_DEFAULTS = "db_location";
            // get path from defaults
            string fileOnServer = Properties.Settings.Default[FIREBIRD_PATH_IN_DEFAULTS] as string;
            // Opens its own data access object from the db_location setting instead of taking one
            // from the caller.
            iDataAccess da = new FirebirdDataAccess(fileOnServer);

            StringBuilder query = new StringBuilder(@"SELECT LICENSE_ID, USER_NAME, HOSTNAME, PSWD, HANDLE, START_TIME, ");
            query.Append(" JALDEREN_LICENSE_INVENTORY.NAME, JALDEREN_LICENSE_INVENTORY.VENDOR, JALDEREN_LICENSE_INVENTORY.SERVER, JALDEREN_LICENSE_INVENTORY.PORT, JALDEREN_LICENSE_INVENTORY.QUANTITY ");
            // The LEFT JOIN keeps sessions whose license id has no inventory row. The casts below
            // would then meet DBNull in NAME, PORT and the other inventory columns and throw
            // InvalidCastException, so each session needs a matching inventory row.
            query.Append("FROM JALDEREN_USED_LICENSES LEFT JOIN JALDEREN_LICENSE_INVENTORY ON JALDEREN_USED_LICENSES.LICENSE_ID=JALDEREN_LICENSE_INVENTORY.ID ");
            query.Append("ORDER BY USER_NAME");
            System.Data.DataTable records = da.SelectDB(query.ToString());

            if (records != null)
            {
                // Fill fields
                for (int i = 0; i < records.Rows.Count; i++)
                {
                    string userName = (string)records.Rows[i]["USER_NAME"];
                    string hostName = (string)records.Rows[i]["HOSTNAME"];
                    string licenseName = (string)records.Rows[i]["NAME"];
                    string pswd = (string)records.Rows[i]["PSWD"];
                    string server = (string)records.Rows[i]["SERVER"];
                    string vendor = (string)records.Rows[i]["VENDOR"];
                    int port = (int)records.Rows[i]["PORT"];
                    int handle = (int)records.Rows[i]["HANDLE"];
                    int quantity = (int)records.Rows[i]["QUANTITY"];
                    DateTime startTime = (DateTime)records.Rows[i]["START_TIME"];

                    // Using this constructor cause there is no point to fill in the product reference
                    LicensedProduct prod = new LicensedProduct(server, port, vendor, licenseName, quantity);

                    // ProductInUse keeps port and handle as strings, so they are converted here;
                    // InsertToKillTable later writes those same strings into the kill history.
                    ProductInUse pu = new ProductInUse(userName, hostName, pswd, server, port.ToString(), handle.ToString(), startTime);
                    pu.Product = prod;

                    if (result == null)
                    {
                        result = new List<ProductInUse>();
                    }

                    result.Add(pu);
                    _logger.Info("Product in use: " + licenseName + " on computer: " + hostName + " handle: " + handle.ToString());
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up an open session of the named product on the named server, limited to inventory
        /// records without a DATE_TO. Each pass of the loop replaces result, so when several
        /// sessions match, the one returned comes from the last row. No match gives null.
        /// </summary>
        public static ProductInUse GetProductInUseByProductName(iDataAccess da, string productName, string serverName)
        {
            ProductInUse result = null;

            StringBuilder query = new StringBuilder(@"SELECT LICENSE_ID, USER_NAME, HOSTNAME, PSWD, HANDLE, START_TIME, ");
            query.Append(" JALDEREN_LICENSE_INVENTORY.NAME, JALDEREN_LICENSE_INVENTORY.VENDOR, JALDEREN_LICENSE_INVENTORY.SERVER, JALDEREN_LICENSE_INVENTORY.PORT, JALDEREN_LICENSE_INVENTORY.QUANTITY ");
            query.Append("FROM JALDEREN_USED_LICENSES LEFT JOIN JALDEREN_LICENSE_INVENTORY ON JALDEREN_USED_LICENSES.LICENSE_ID=JALDEREN_LICENSE_INVENTORY.ID ");
            query.Append("WHERE JALDEREN_LICENSE_INVENTORY.NAME=@productname");
            query.Append(" AND JALDEREN_LICENSE_INVENTORY.SERVER=@servername");
            query.Append(" AND DATE_TO IS NULL");

            string[] param = { "@productname", "@servername" };
            string[] values = { productName, serverName };
            System.Data.DataTable records = da.SelectDB(query.ToString(), param, values);

            if (records != null)
            {
                // Fill fields
                for (int i = 0; i < records.Rows.Count; i++)
                {
                    string userName = (string)records.Rows[i]["USER_NAME"];
                    string hostName = (string)records.Rows[i]["HOSTNAME"];
                    string pswd = (string)records.Rows[i]["PSWD"];
                    string vendor = (string)records.Rows[i]["VENDOR"];
                    int port = (int)records.Rows[i]["PORT"];
                    int handle = (int)records.Rows[i]["HANDLE"];
                    int quantity = (int)records.Rows[i]["QUANTITY"];
                    DateTime startTime = (DateTime)records.Rows[i]["START_TIME"];

                    // Using this constructor cause there is no point to fill in the product reference
                    LicensedProduct prod = new LicensedProduct(serverName, port, vendor, productName, quantity);

                    // Server and product name come from the arguments rather than the row, since
                    // the query already required exact equality with them.
                    result = new ProductInUse(userName, hostName, pswd, serverName, port.ToString(), handle.ToString(), startTime);
                    result.Product = prod;

                    _logger.Info("Product in use: " + productName + " on computer: " + hostName + " handle: " + handle.ToString());
                }
            }

            return result;
        }

        /// <summary>
        /// Records an attempt to end a session in JALDEREN_LICENSE_KILL_HS and returns the new
        /// row's id.
        /// </summary>
        public static long InsertToKillTable(iDataAccess da, ProductInUse prod, bool killSuccessful)
        {
            // SUCCESSFUL is stored as a one-letter flag, T or F, the same letters tested for
            // JALDEREN_COMPUTERS.AGENT elsewhere in this class.
            string successful = killSuccessful ? "T" : "F";
            // The id is drawn from the GEN_KILL_ID sequence before the insert, so it can be
            // written into ID and returned without a second query.
            long insertID = da.SelectSequence("GEN_KILL_ID");
            string[] pColumns = { "ID", "PRODUCT_NAME", "HANDLE", "LICENSE_SERVER", "PORT", "LICENSE_START_TIME", "SUCCESSFUL", "STATION_NAME" };
            // prod.Product must be set, since its Name is read here. Every value, including the id
            // and the start time in general "G" format, is handed to InsertDB as a string in the
            // same order as pColumns.
            string[] pValues = { insertID.ToString(), prod.Product.Name, prod.Handle, prod.LicenseServerName, prod.Port, prod.StartingDate.ToString("G"), successful, prod.ComputerName };
            da.InsertDB("JALDEREN_LICENSE_KILL_HS", pColumns, pValues);
            return insertID;
        }

        /// <summary>
        /// Finds open sessions that share license, host and user with at least one other open
        /// session on a computer flagged as an agent. Every session of each such group is returned,
        /// not one per group; returns null when none are found.
        /// </summary>
        public static List<ProductInUse> LocateDoubleProcesses(iDataAccess da)
        {
            List<ProductInUse> result = null;

            StringBuilder query = new StringBuilder("SELECT * FROM ");
            query.Append("jalderen_used_licenses left join ");
            // The inner query counts open sessions per license_id, hostname and user_name on agent
            // computers and keeps groups with more than one. The inventory columns are wrapped in
            // max() only because of the grouping.
            query.Append("(SELECT count(*) NUM, jalderen_used_licenses.license_id LIC_ID, jalderen_used_licenses.hostname HOST, jalderen_used_licenses.user_name USR, ");
            query.Append("max(jalderen_license_inventory.vendor) VENDOR, max(jalderen_license_inventory.server) SERVER, max(jalderen_license_inventory.port) PORT, max(jalderen_license_inventory.name) NAME, max(jalderen_license_inventory.quantity) QUANTITY ");
            query.Append("FROM (jalderen_used_licenses left join jalderen_computers on jalderen_used_licenses.hostname=jalderen_computers.hostname) left join jalderen_license_inventory on jalderen_used_licenses.license_id=jalderen_license_inventory.id ");
            query.Append("WHERE jalderen_computers.agent='T' ");
            query.Append("GROUP BY jalderen_used_licenses.license_id, jalderen_used_licenses.hostname, jalderen_used_licenses.user_name ");
            query.Append("HAVING count(*)>1 ) doubles_table ");
            // Joining back on the three keys attaches the group data to each individual session.
            // The WHERE on NUM drops sessions that found no group, because their NUM is null.
            // Example: three sessions of one license by the same user on one host give three
            // entries, each with its own handle.
            query.Append("on jalderen_used_licenses.license_id=doubles_table.LIC_ID and jalderen_used_licenses.hostname=doubles_table.HOST and jalderen_used_licenses.user_name=doubles_table.USR ");
            query.Append("where doubles_table.NUM > 0 ");

            System.Data.DataTable records = da.SelectDB(query.ToString());

            if (records != null)
            {
                // Convert doubles to VO
                for (int i = 0; i < records.Rows.Count; i++)
                {
                    // Inventory fields are read through the NAME, SERVER, VENDOR, PORT and
                    // QUANTITY aliases given in the inner query.
                    string userName = (string)records.Rows[i]["USER_NAME"];
                    string hostName = (string)records.Rows[i]["HOSTNAME"];
                    string licenseName = (string)records.Rows[i]["NAME"];
                    string pswd = (string)records.Rows[i]["PSWD"];
                    string server = (string)records.Rows[i]["SERVER"];
                    string vendor = (string)records.Rows[i]["VENDOR"];
                    int port = (int)records.Rows[i]["PORT"];
                    int handle = (int)records.Rows[i]["HANDLE"];
                    int quantity = (int)records.Rows[i]["QUANTITY"];
                    DateTime startTime = (DateTime)records.Rows[i]["START_TIME"];

                    // Using this constructor cause there is no point to fill in the product reference
                    LicensedProduct prod = new LicensedProduct(server, port, vendor, licenseName, quantity);

                    ProductInUse pu = new ProductInUse(userName, hostName, pswd, server, port.ToString(), handle.ToString(), startTime);
                    pu.Product = prod;

                    if (result == null)
                    {
                        result = new List<ProductInUse>();
                    }

                    result.Add(pu);
                    _logger.Info("Product: " + licenseName + " on computer: " + hostName + " display: " + pswd + " is doubled");
                }
            }

            return result;
        }

        /// <summary>
        /// Finds open sessions on agent computers whose license is not listed for any process
        /// recorded on the same host; returns null when none are found.
        /// </summary>
        public static List<ProductInUse> LocateOrphanLicenses(iDataAccess da)
        {
            List<ProductInUse> result = null;

            StringBuilder query = new StringBuilder("SELECT ");
            query.Append("jalderen_used_licenses.id, jalderen_used_licenses.license_id, jalderen_used_licenses.user_name, jalderen_used_licenses.hostname, jalderen_used_licenses.handle, jalderen_used_licenses.pswd, jalderen_used_licenses.start_time, ");
            query.Append("jalderen_license_inventory.name, jalderen_license_inventory.vendor, jalderen_license_inventory.server, jalderen_license_inventory.port, jalderen_license_inventory.quantity,");
            query.Append("jalderen_agent_processes.process_name,");
            query.Append("jalderen_process_products.product_name,");
            query.Append("jalderen_computers.agent ");
            query.Append("FROM ");
            query.Append("((jalderen_used_licenses left join jalderen_license_inventory on jalderen_used_licenses.license_id=jalderen_license_inventory.id) ");
            // The inner join links each process product to its process's host. The outer condition
            // requires both the session's host and its license to match, so when no process on
            // that host lists the license, every process column stays null.
            query.Append("left join (jalderen_process_products left join jalderen_agent_processes on jalderen_process_products.process_id=jalderen_agent_processes.id) on jalderen_used_licenses.hostname=jalderen_agent_processes.computer_hostname and jalderen_used_licenses.license_id = jalderen_process_products.license_id) ");
            query.Append("left join jalderen_computers on jalderen_computers.hostname=jalderen_used_licenses.hostname ");
            // Keeping only rows with a null process_products.license_id leaves the unmatched
            // sessions. The agent test also drops hosts absent from jalderen_computers, because
            // their agent column is null.
            query.Append("WHERE jalderen_process_products.license_id is null and jalderen_computers.agent = 'T'");

            System.Data.DataTable records = da.SelectDB(query.ToString());

            if (records != null)
            {
                // Convert orphans to VO
                for (int i = 0; i < records.Rows.Count; i++)
                {
                    string userName = (string)records.Rows[i]["USER_NAME"];
                    string hostName = (string)records.Rows[i]["HOSTNAME"];
                    string licenseName = (string)records.Rows[i]["NAME"];
                    string pswd = (string)records.Rows[i]["PSWD"];
                    string server = (string)records.Rows[i]["SERVER"];
                    string vendor = (string)records.Rows[i]["VENDOR"];
                    int port = (int)records.Rows[i]["PORT"];
                    int handle = (int)records.Rows[i]["HANDLE"];
                    int quantity = (int)records.Rows[i]["QUANTITY"];
                    DateTime startTime = (DateTime)records.Rows[i]["START_TIME"];

                    // Using this constructor cause there is no point to fill in the product reference
                    LicensedProduct prod = new LicensedProduct(server, port, vendor, licenseName, quantity);

                    ProductInUse pu = new ProductInUse(userName, hostName, pswd, server, port.ToString(), handle.ToString(), startTime);
                    pu.Product = prod;

                    if (result == null)
                    {
                        result = new List<ProductInUse>();
                    }

                    result.Add(pu);
                    _logger.Info("Product: " + licenseName + " on computer: " + hostName + " handle: " + handle + " is orphaned");
                }
            }

            return result;
        }

        /// <summary>
        /// Lists each current inventory license (DATE_TO null) with its quantity and number of open
        /// sessions, and logs each one. Any exception is logged and not rethrown, so the caller
        /// gets null or whatever entries were built before the failure.
        /// </summary>
        public static List<ProductData> GetLicenseServerStatus()
        {
            List<ProductData> result = null;

            try
            {
                const string FIREBIRD_PATH_IN_DEFAULTS = "db_location";
                // get path from defaults
                string fileOnServer = Properties.Settings.Default[FIREBIRD_PATH_IN_DEFAULTS] as string;
                iDataAccess da = new FirebirdDataAccess(fileOnServer);

                // count() on the left-joined license_id counts only matching open sessions, so a
                // license nobody uses reports USED 0. Grouping by id needs max() on the other
                // columns.
                StringBuilder query = new StringBuilder("select jalderen_license_inventory.id, max(jalderen_license_inventory.vendor) VENDOR, max(jalderen_license_inventory.server) SERVER, max(jalderen_license_inventory.name) NAME, max(jalderen_license_inventory.quantity) QUANTITY, count(jalderen_used_licenses.license_id) USED ");
                query.Append("from jalderen_license_inventory left join jalderen_used_licenses on jalderen_license_inventory.id=jalderen_used_licenses.license_id ");
                query.Append("where jalderen_license_inventory.DATE_TO is null ");
                query.Append("group by jalderen_license_inventory.id ");

                System.Data.DataTable licenceServerStatus = da.SelectDB(query.ToString());

                // No license servers
                if (licenceServerStatus != null)
                {
                    for (int i = 0; i < licenceServerStatus.Rows.Count; i++)
                    {
                        int licenseId = (int)licenceServerStatus.Rows[i]["ID"];
                        string server = (string)licenceServerStatus.Rows[i]["SERVER"];
                        string vendor = (string)licenceServerStatus.Rows[i]["VENDOR"];
                        string licenseName = (string)licenceServerStatus.Rows[i]["NAME"];
                        int quantity = (int)licenceServerStatus.Rows[i]["QUANTITY"];
                        int inUse = Convert.ToInt32(licenceServerStatus.Rows[i]["USED"]);

                        // Convert row to VO
                        ProductData pd = new ProductData(licenseId, String.Empty, server, vendor, licenseName, quantity, inUse);

                        if (result == null)
                        {
                            result = new List<ProductData>();
                        }

                        result.Add(pd);
                        _logger.Info("Product: " + licenseName + " Total number of licenses " + quantity.ToString() + " Used licenses: " + inUse.ToString());
                    }
                }
            }
            catch (Exception exp)
            {
                _logger.Error("Error retrieving license manager status", exp);
            }

            return result;
        }

        /// <summary>
        /// Tells whether a message of this type for this host, user and product was delivered
        /// within the last alerts_interval_in_minutes minutes, by counting matching rows in
        /// JALDEREN_MESSAGES_HS.
        /// </summary>
        public static bool SentMessageRecently(iDataAccess da, string hostName, string userName, string productName, AlertTypes messageType)
        {
            bool result = false;

            double interval = Properties.Settings.Default.alerts_interval_in_minutes;

            // This query is built as literal text rather than with parameters, so every string
            // goes through EscapeSqlString and is wrapped in single quotes.
            StringBuilder query = new StringBuilder("SELECT COUNT(ID) FROM JALDEREN_MESSAGES_HS WHERE HOSTNAME='");
            query.Append(EscapeSqlString(hostName));
            query.Append("'");

            // The exact string "NULL" selects rows whose USER_NAME is null. SQL needs IS NULL
            // there, because = never matches a null column.
            if (userName == "NULL")
            {
                query.Append(" AND USER_NAME IS NULL ");
            }
            else
            {
                query.Append(" AND USER_NAME='");
                query.Append(EscapeSqlString(userName));
                query.Append("'");
            }

            // The same "NULL" rule applies to the product name.
            if (productName == "NULL")
            {
                query.Append(" AND PRODUCT_NAME IS NULL ");
            }
            else
            {
                query.Append(" AND PRODUCT_NAME='");
                query.Append(EscapeSqlString(productName));
                query.Append("'");
            }

            query.Append(" AND MESSAGE_TYPE=");
            // The enum is written as its integer value, the same form InsertToMessagesTable stores
            // in MESSAGE_TYPE.
            query.Append(Convert.ToString((int)messageType));

            // When deducting those are dimentionless numbers the result is a day also dimentionless
            query.Append(" AND (CURRENT_TIMESTAMP-DELIVERY_TIME)<");
            // Minutes are turned into days. With a 30-minute interval the bound is 30 / 1440,
            // about 0.0208; a message delivered 20 minutes ago has an age of about 0.0139 days, so
            // it counts.
            query.Append(Convert.ToString(interval / (24 * 60)));

            // COUNT always returns one value (a BIGINT in Firebird 3). It is never null, so no
            // null check is made here.
            int numOfMessages = Convert.ToInt32(da.SelectScalar(query.ToString()));
            // One matching message is enough to make the result true.
            result = (numOfMessages > 0);

            return result;
        }

        /// <summary>
        /// Logs a sent message in JALDEREN_MESSAGES_HS and returns its id, which is taken from the
        /// GEN_MESSAGE_ID sequence before the insert. MESSAGE_TYPE is written as the enum's integer
        /// text, the form SentMessageRecently compares against.
        /// </summary>
        public static long InsertToMessagesTable(iDataAccess da, string hostName, string userName, string productName, AlertTypes messageType)
        {
            long insertID = da.SelectSequence("GEN_MESSAGE_ID");
            string[] pColumns = { "ID", "HOSTNAME", "USER_NAME", "PRODUCT_NAME", "MESSAGE_TYPE" };
            string[] pValues = { insertID.ToString(), hostName, userName, productName, Convert.ToString((int)messageType) };
            da.InsertDB("JALDEREN_MESSAGES_HS", pColumns, pValues);
            return insertID;
        }

        /// <summary>
        /// Counts distinct users who held a license at some point in the range. A null start
        /// defaults to 1 January 1990 and a null end to the current time.
        /// </summary>
        public static int GetNumOfActiveUsers(iDataAccess da, DateTime? startTime, DateTime? endTime)
        {
            int result = 0;

            if (startTime == null)
            {
                startTime = new DateTime(1990, 1, 1);
            }

            if (endTime == null)
            {
                endTime = DateTime.Now;
            }

            string[] parameters = { "@startTime", "@endTime" };
            string[] values = { startTime.Value.ToString("G"), endTime.Value.ToString("G") };
            // UNION merges the two user lists, and COUNT(DISTINCT) then counts a user once even if
            // they appear in both tables.
            StringBuilder query = new StringBuilder("SELECT COUNT(DISTINCT USER_NAME) FROM (");
            // Open sessions count only if they started inside the range.
            query.Append("SELECT USER_NAME FROM JALDEREN_USED_LICENSES WHERE START_TIME >= CAST(@startTime as timestamp) AND START_TIME <= CAST(@endTime as timestamp) ");
            query.Append("UNION ");
            // AND binds tighter than OR, so the last test is its own alternative. The three tests
            // cover every finished session that overlaps the range: it contains the range start,
            // contains the range end, or lies wholly inside. Example: for 10:00–12:00, a session
            // 09:00–10:30 meets the first test, 11:30–13:00 the second, 10:15–11:00 the third, and
            // 08:00–09:00 none.
            query.Append("SELECT USER_NAME FROM JALDEREN_USED_LICENSES_HS WHERE CAST(@startTime as timestamp) BETWEEN START_TIME AND END_TIME OR CAST(@endTime as timestamp) BETWEEN START_TIME AND END_TIME OR CAST(@startTime as timestamp) <= START_TIME AND CAST(@endTime as timestamp) >= END_TIME");
            query.Append(")");

            object cnt = da.SelectScalarParameters(query.ToString(), parameters, values);
            if (cnt != null)
            {
                result = Convert.ToInt32(cnt);
            }

            _logger.Info("Users count between " + startTime.Value.ToString("G") + " and " + endTime.Value.ToString("G") + " is: " + result.ToString());
            return result;
        }

        /// <summary>
        /// Returns licensed capacity over the range in license-days. Each inventory record
        /// overlapping the range adds its quantity times the length of that overlap. Null bounds
        /// get the same defaults as GetNumOfActiveUsers.
        /// </summary>
        public static double GetLicenseTotalAvailableTime(iDataAccess da, DateTime? startTime, DateTime? endTime)
        {
            if (startTime == null)
            {
                startTime = new DateTime(1990, 1, 1);
            }

            if (endTime == null)
            {
                endTime = DateTime.Now;
            }

            string[] parameters = { "@startTime", "@endTime" };
            string[] values = { startTime.Value.ToString("G"), endTime.Value.ToString("G") };

            double result = 0;
            // Each record's interval is clipped to the range: from the later of startTime and
            // date_from to the earlier of endTime and date_to, with an open date_to treated as
            // endTime. Example: quantity 3, valid from Jan 1 with no end, and range Jan 10 to Jan
            // 20 give 3 × 10 = 30. A null QUANTITY counts as 0.
            StringBuilder query = new StringBuilder("SELECT SUM (COALESCE(QUANTITY, 0) *(IIF(CAST(@endTime as timestamp)<date_to OR date_to is NULL, CAST(@endTime as timestamp), date_to) - IIF(CAST(@startTime as timestamp)>date_from, CAST(@startTime as timestamp), date_from))) ");
            query.Append("FROM JALDEREN_LICENSE_INVENTORY ");
            // Only records that overlap the range are summed. With startTime before endTime and
            // date_from before date_to, each clipped length is therefore zero or more.
            query.Append("WHERE date_from<= CAST(@endTime as timestamp)  and (date_to>=  CAST(@startTime as timestamp)  or date_to is null)");

            object cnt = da.SelectScalarParameters(query.ToString(), parameters, values);

            // SUM over no rows yields SQL NULL, which arrives as DBNull and leaves the result at
            // 0.
            if (cnt != null && !(cnt is DBNull))
            {
                result = Convert.ToDouble(cnt);
            }

            _logger.Debug("Total Time in days: " + Convert.ToString(cnt));

            return result;
        }

        /// <summary>
        /// Adds up, in days, how long licenses were in use inside the range. Finished sessions are
        /// split into four separate cases by where they start and end, and open sessions are
        /// measured up to endTime. Null bounds get the same defaults as the other range methods.
        /// </summary>
        public static double GetTotalUsageTime(iDataAccess da, DateTime? startTime, DateTime? endTime)
        {
            if (startTime == null)
            {
                startTime = new DateTime(1990, 1, 1);
            }

            if (endTime == null)
            {
                endTime = DateTime.Now;
            }

            string[] parameters = { "@startTime", "@endTime" };
            string[] values = { startTime.Value.ToString("G"), endTime.Value.ToString("G") };

            double durationUsedTime = 0;
            double durationFinishedTime = 0;
            StringBuilder debugStr = new StringBuilder("Total usage time between ");
            debugStr.Append(startTime.Value.ToString("G"));
            debugStr.Append(" and ");
            debugStr.Append(endTime.Value.ToString("G"));

            // Take into calculation processies that are still running
            string strQuery = "SELECT COALESCE(SUM(CAST(@endTime as timestamp) - START_TIME), 0) FROM JALDEREN_USED_LICENSES WHERE START_TIME >= CAST(@startTime as timestamp) AND START_TIME <= CAST(@endTime as timestamp)";
            // Open sessions that started inside the range count from their start to endTime, even
            // though they are still running after it.
            object cnt = da.SelectScalarParameters(strQuery, parameters, values);
            if (cnt != null)
            {
                durationUsedTime = Convert.ToDouble(cnt);
            }
            debugStr.Append(". Sum1: " + durationUsedTime.ToString());

            // The license was running in the range of the desired interval and ended after the desired end
            strQuery = "SELECT COALESCE(SUM(CAST(@endTime as timestamp) - START_TIME), 0) FROM JALDEREN_USED_LICENSES_HS WHERE CAST(@startTime as timestamp) <= START_TIME AND START_TIME <= CAST(@endTime as timestamp) AND CAST(@endTime as timestamp) <= END_TIME";
            // Case 1: started inside the range and ended at or after endTime; only the part up to
            // endTime counts. A session ending exactly at endTime falls here, not in case 2,
            // because case 2 needs END_TIME < endTime.
            cnt = da.SelectScalarParameters(strQuery, parameters, values);
            if (cnt != null)
            {
                durationFinishedTime += Convert.ToDouble(cnt);
            }

            // The license was running in the range of the desired interval and ended before the desired end
            strQuery = "SELECT COALESCE(SUM(END_TIME - START_TIME), 0) FROM JALDEREN_USED_LICENSES_HS WHERE CAST(@startTime as timestamp) <= START_TIME AND END_TIME < CAST(@endTime as timestamp)";
            // Case 2: started at or after startTime and ended before endTime; the whole session
            // counts.
            cnt = da.SelectScalarParameters(strQuery, parameters, values);
            if (cnt != null)
            {
                durationFinishedTime += Convert.ToDouble(cnt);
            }

            // License started before the desired period and ended after the desired start
            strQuery = "SELECT COALESCE(SUM(END_TIME - CAST(@startTime as timestamp)), 0) FROM JALDEREN_USED_LICENSES_HS WHERE START_TIME < CAST(@startTime as timestamp) AND @startTime <= END_TIME AND END_TIME <= CAST(@endTime as timestamp)";
            // Case 3: started before the range and ended inside it; the part from startTime
            // counts.
            cnt = da.SelectScalarParameters(strQuery, parameters, values);
            if (cnt != null)
            {
                durationFinishedTime += Convert.ToDouble(cnt);
            }

            // License started before the desired period and ended after the desired end
            strQuery = "SELECT COALESCE(SUM(CAST(@endTime as timestamp) - CAST(@startTime as timestamp)), 0) FROM JALDEREN_USED_LICENSES_HS WHERE START_TIME < CAST(@startTime as timestamp) AND END_TIME > CAST(@endTime as timestamp)";
            // Case 4: spans the whole range; each such session adds the full range length.
            cnt = da.SelectScalarParameters(strQuery, parameters, values);
            if (cnt != null)
            {
                durationFinishedTime += Convert.ToDouble(cnt);
            }

            debugStr.Append(". Sum2: " + durationFinishedTime.ToString());

            _logger.Debug(debugStr.ToString());
            // When the four finished-session cases sum to 0, the method returns 0 even if open
            // sessions added time. Example: for a range from day 0 to day 10, a session on days
            // 2–5 adds 3, one from day −3 to day 4 adds 4, and an open one started on day 8 adds
            // 2, giving 9.
            if (durationFinishedTime == 0.0d)
            {
                return 0;
            }
            else
            {
                return durationUsedTime + durationFinishedTime;
            }
        }

        /// <summary>
        /// Returns used license time as a percentage of available license time, rounded to two
        /// decimals. Example: 9 used days out of 30 available gives 9 / 30 × 100 = 30. Both parts
        /// get the same null-argument defaults.
        /// </summary>
        public static double GetEfficiencyPercent(iDataAccess da, DateTime? startTime, DateTime? endTime)
        {
            double totalTime = GetLicenseTotalAvailableTime(da, startTime, endTime);
            double usageTime = GetTotalUsageTime(da, startTime, endTime);

            // Zero capacity returns 0 rather than dividing, which for doubles would give infinity
            // or NaN rather than an exception.
            if (totalTime == 0.0d)
            {
                return 0;
            }
            else
            {
                return Math.Round(usageTime / totalTime * 100.0d, 2);
            }
        }

        public static DataTable GetUsersList(iDataAccess da)
        {
            // UNION removes duplicates, so a user found in both the history and the open sessions
            // appears once.
            return da.SelectDB("select distinct USER_NAME from JALDEREN_USED_LICENSES_HS UNION select distinct USER_NAME from JALDEREN_USED_LICENSES");
        }

        /// <summary>
        /// Returns one user's sessions that touch the range, joined to the inventory for vendor,
        /// server and license name. Null bounds get the usual defaults.
        /// </summary>
        public static DataTable GetUserUsage(iDataAccess da, string userName, DateTime? startTime, DateTime? endTime)
        {
            if (startTime == null)
            {
                startTime = new DateTime(1990, 1, 1);
            }

            if (endTime == null)
            {
                endTime = DateTime.Now;
            }

            string[] parameters = { "@userName", "@startTime", "@endTime" };
            string[] values = { userName.ToString(), startTime.Value.ToString("G"), endTime.Value.ToString("G") };

            StringBuilder query = new StringBuilder();
            query.AppendLine("select LICENSE_ID, HOSTNAME, START_TIME, END_TIME, USER_NAME, VENDOR, SERVER, NAME");
            // The comma join with LICENSE_ID = ID in the WHERE acts as an inner join, so sessions
            // without an inventory row are left out.
            query.AppendLine("from JALDEREN_USED_LICENSES_HS ULH, JALDEREN_LICENSE_INVENTORY LI");
            query.AppendLine("where ULH.LICENSE_ID = LI.ID");
            query.AppendLine("  and USER_NAME = @userName");
            // A finished session is included when it overlaps the range at all: it started by
            // endTime and ended at or after startTime.
            query.AppendLine("  and START_TIME <= cast(@endTime as timestamp)");
            query.AppendLine("  and END_TIME >=cast(@startTime as timestamp)");
            query.AppendLine("UNION");
            // Open sessions get a null END_TIME so both halves have the same columns for UNION;
            // they are included only if they started inside the range.
            query.AppendLine("select LICENSE_ID, HOSTNAME, START_TIME, null as END_TIME, USER_NAME, VENDOR, SERVER, NAME");
            query.AppendLine("from JALDEREN_USED_LICENSES UL, JALDEREN_LICENSE_INVENTORY LI");
            query.AppendLine("where UL.LICENSE_ID = LI.ID");
            query.AppendLine("  and USER_NAME = @userName");
            query.AppendLine("  and START_TIME >= cast(@startTime as timestamp)");
            query.AppendLine("  and START_TIME <= cast(@endTime as timestamp)");

            return da.SelectDB(query.ToString(), parameters, values);
        }

        /// <summary>
        /// Lists distinct user names for the range, with a stricter rule for finished sessions than
        /// GetNumOfActiveUsers, so the two can disagree for the same range.
        /// </summary>
        public static DataTable GetActiveUsersList(iDataAccess da, DateTime? startTime, DateTime? endTime)
        {
            // Check parameters
            if (startTime == null)
            {
                startTime = new DateTime(1990, 1, 1);
            }

            if (endTime == null)
            {
                endTime = DateTime.Now;
            }

            _logger.Debug("start time: " + startTime.ToString());
            _logger.Debug("end time: " + endTime.ToString());

            string[] parameters = { "@startTime", "@endTime" };
            string[] values = { startTime.Value.ToString("G"), endTime.Value.ToString("G") };

            StringBuilder queryBuilder = new StringBuilder();
            // Finished sessions must lie wholly inside the range, while open sessions need only
            // have started at or after startTime, with no upper bound.
            queryBuilder.AppendLine("select distinct USER_NAME from JALDEREN_USED_LICENSES_HS where START_TIME >= cast(@startTime as timestamp) AND END_TIME <= cast(@endTime as timestamp)");
            queryBuilder.AppendLine("union");
            queryBuilder.AppendLine("select distinct USER_NAME from JALDEREN_USED_LICENSES where START_TIME >= cast(@startTime as timestamp)");

            string query = queryBuilder.ToString();

            System.Data.DataTable iRecords = da.SelectDB(query, parameters, values);

            // The query text is logged after it has run, with placeholders rather than values.
            _logger.Debug("query: " + query);

            return iRecords;
        }

        /// <summary>
        /// This function checks if host exists in the unmanaged workstations table
        /// </summary>
        public static bool WorkstationIsUnmanaged(iDataAccess da, string hostName)
        {
            bool result = false;

            int hostNamesCount = 0;
            // Both the stored name and the argument are lowered, so the lookup ignores case; any
            // count above zero means the host is listed.
            string query = "SELECT COUNT(HOSTNAME) HOST_COUNT FROM JALDEREN_UNMANAGED_WORKSTATIONS WHERE LOWER(HOSTNAME)=@hostname";
            string[] parameters = { "@hostname" };
            string[] values = { hostName.ToLower() };
            object scalar = da.SelectScalarParameters(query, parameters, values);
            if (scalar != null)
            {
                hostNamesCount = Convert.ToInt32(scalar);
            }

            result = !(hostNamesCount == 0);
            return result;
        }

        /// <summary>
        /// Inserts a new unmanaged station
        /// </summary>
        /// <param name="da"></param>
        /// <param name="stationName"></param>
        public static void InsertToUnmanagedTable(iDataAccess da, string stationName)
        {
            string[] columns = { "HOSTNAME" };
            string[] values = { stationName };
            // The name is stored as given. WorkstationIsUnmanaged still finds it whatever its
            // case, while RemoveFromUnmanagedTable compares exactly.
            da.InsertDB("JALDEREN_UNMANAGED_WORKSTATIONS", columns, values);
        }

        public static bool ComputerExists(iDataAccess da, string hostName)
        {
            bool result = false;

            int hostNamesCount = 0;
            // Same case-insensitive count as WorkstationIsUnmanaged, but against
            // JALDEREN_COMPUTERS.
            string query = "SELECT COUNT(HOSTNAME) HOST_COUNT FROM JALDEREN_COMPUTERS WHERE LOWER(HOSTNAME)=@hostname";
            string[] parameters = { "@hostname" };
            string[] values = { hostName.ToLower() };
            object scalar = da.SelectScalarParameters(query, parameters, values);
            if (scalar != null)
            {
                hostNamesCount = Convert.ToInt32(scalar);
            }

            result = !(hostNamesCount == 0);
            return result;
        }

        public static bool ProductExists(iDataAccess da, long processID, string productName)
        {
            bool result = false;

            int productNamesCount = 0;
            // True when the process already has a product row with this exact name; the process id
            // is sent as text in a parameter.
            string query = "SELECT COUNT(PROCESS_ID) PROC_COUNT FROM JALDEREN_PROCESS_PRODUCTS WHERE PROCESS_ID=@processID AND PRODUCT_NAME=@productName";
            string[] parameters = { "@processID", "@productName" };
            string[] values = { processID.ToString(), productName };
            object scalar = da.SelectScalarParameters(query, parameters, values);
            if (scalar != null)
            {
                productNamesCount = Convert.ToInt32(scalar);
            }

            result = !(productNamesCount == 0);
            return result;
        }

        public static double AgentIdleTime(iDataAccess da, string agentHostName)
        {
            // Stays -1 when the scalar comes back null; the hostname is compared exactly.
            double userIdle = -1.0d;

            string[] parameters = { "@agentHostName" };
            string[] values = { agentHostName };
            string query = "SELECT USER_IDLE_TIME FROM JALDEREN_COMPUTERS WHERE HOSTNAME=@agentHostName";
            object scalar = da.SelectScalarParameters(query, parameters, values);
            if (scalar != null)
            {
                userIdle = Convert.ToDouble(scalar);
            }

            return userIdle;
        }

        /// <summary>
        /// Deletes a station from JALDEREN_UNMANAGED_WORKSTATIONS
        /// </summary>
        /// <param name="da"></param>
        /// <param name="stationName"></param>
        public static void RemoveFromUnmanagedTable(iDataAccess da, string stationName)
        {
            // Delete command
            string deleteQuery = "DELETE FROM JALDEREN_UNMANAGED_WORKSTATIONS WHERE HOSTNAME = '" + EscapeSqlString(stationName) + "'";
            // Delete
            int numberOfDeletedRecords = da.ExecuteSQL(deleteQuery);
            // Rows are deleted only on an exact, case-sensitive name match; when nothing is
            // deleted, nothing is logged.
            if (numberOfDeletedRecords > 0)
            {
                _logger.Info("Station " + stationName + " was removed from unmamanaged stations list");
            }
        }
    }
}
