/*
 * Reads license inventory data for one customer's database and writes back two kinds of change.
 * Each method opens its own NHibernate session through SessionProducer for CustomerName, so the
 * methods share no session and may be called in any order. Queries mix QueryOver, HQL and raw SQL.
 * The HQL and raw SQL ones build their text step by step and bind only the parameters whose clause
 * was added, so each filter condition is checked once when building and again when binding.
 * GetLicenseTotalAvailableTime2 stages rows in a scratch table, and UpdateLicenseShowList changes
 * ShowInStatistics flags and then refreshes the customer's feature statistics cache.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using NHibernate.Transform;
using NHibernate.Type;
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SeltaNo.DbCore.HqlLayer;
using BravaTia.Server.Logic;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed partial class LicenseRepository : RepositoryBase<License, int?>
    {
        /// <summary>
        /// Returns distinct ParentServer IDs, not license IDs, for licenses with Quantity -99,
        /// ShowInStatistics 'T' and no DateToUTC. A server with several such licenses appears once
        /// because of the Distinct projection.
        /// </summary>
        public IList<int> GetUnLimitedLicenseIDs()
        {
            IList<int> serverIDs = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                serverIDs = session.QueryOver<License>()
                            .SelectList(l=> l.Select(Projections.Distinct(Projections.Property<License>(lic=>lic.ParentServer.ID))))
                            .Where(l => l.Quantity == -99 
                                        && l.ShowInStatistics == 'T')
                            .AndRestrictionOn(l => l.DateToUTC).IsNull
                            .List<int>();
            }
            return serverIDs;
        }

        /// <summary>
        /// Reports whether at least one license meets the same Quantity, ShowInStatistics and
        /// DateToUTC conditions as GetUnLimitedLicenseIDs, with the further rule that its server's
        /// Enabled is '1'.
        /// </summary>
        public bool UnlimitedFeatureExists()
        {
            bool result = false;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                License licenseAlias = null;
                LicenseServer licenseServerAlias = null;

                // The join alias lets the Where on licenseServerAlias.Enabled filter on the parent
                // server's column.
                var q = session.QueryOver<License>(() => licenseAlias)
                               .JoinAlias(() => licenseAlias.ParentServer, () => licenseServerAlias);
                q.Where(() => licenseAlias.DateToUTC == null);
                q.Where(() => licenseAlias.ShowInStatistics == 'T');
                q.Where(() => licenseAlias.Quantity == -99);
                q.Where(() => licenseServerAlias.Enabled == '1');
                // Take(1) stops SingleOrDefault from throwing when several rows match. Any row
                // gives true, and no row gives null and so false.
                q.Take(1);

                result = q.SingleOrDefault() != null;
            }
            return result;

        }

        /// <summary>
        /// Returns the server's licenses whose validity overlaps fromDate to toDate. A license
        /// counts when it has not ended before fromDate and, if toDate is given, began no later
        /// than toDate. A null toDate leaves the range open at the end.
        /// </summary>
        public IList<License> GetActive(LicenseServer server, List<string> features, DateTime fromDate, DateTime? toDate)
        {
            IList<License> result = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                License licenseAliase = null;

                var q = session.QueryOver<License>(() => licenseAliase)
                               .Where(() => licenseAliase.ParentServer == server);

                // A null or empty feature list adds no name filter, so all of the server's
                // licenses in the range are returned.
                if (features != null && features.Count > 0)
                {
                    q.Where(() => licenseAliase.Name.IsIn(features.ToArray()));
                }
                
                // A null DateToUTC always passes this check. Example: with fromDate on day 10, a
                // license ending on day 9 is dropped and one ending on day 10 is kept.
                q.Where(() => licenseAliase.DateToUTC == null || (licenseAliase.DateToUTC >= fromDate));

                if (toDate.HasValue)
                {
                    q.Where(() => licenseAliase.DateFromUTC <= toDate);
                }

                result = q.List();
            }

            return result;
        }
        /// <summary>
        /// Builds one raw SQL query over the inventory, feature description and server tables, and
        /// maps each row to a ProductResponse. prefixField is written into the SQL text as the
        /// column to match the prefix against, to group by and, for the two column names checked
        /// below, to order by. It is not bound as a parameter.
        /// </summary>
        public IList<ProductResponse> GetFeaturesList(string prefix, string prefixField, IList<string> serversNames, IList<string> vendorsNames, bool includeObsolete, List<int> deniedServersIds, 
                                                     List<LicenseTypes> licenseTypes = null, List<string> additionalKey = null, bool getNamesOnly = false)
        {
            List<ProductResponse> result = new List<ProductResponse>();

            StringBuilder sqlQuery = new StringBuilder("SELECT MAX(jalderen_license_servers.DESCRIPTION) as ServerName, MAX(jalderen_license_inventory.VENDOR) as Vendor,");
            // The prefixField column is the GROUP BY key, so it is selected bare while the other
            // of NAME and DESCRIPTION is wrapped in MAX. Example: prefixField
            // jalderen_license_inventory.NAME gives (NAME) as FeatureName,
            // MAX(jalderen_features_description_lut.DESCRIPTION) as ProductName.
            sqlQuery.AppendFormat(" {0}(NAME) as FeatureName, {1}(jalderen_features_description_lut.DESCRIPTION) as ProductName,", prefixField == "jalderen_license_inventory.NAME" ? string.Empty : "MAX", prefixField == "jalderen_features_description_lut.DESCRIPTION" ? string.Empty : "MAX");
            // When getNamesOnly is false these three columns are also grouped on further down, so
            // they need no aggregate. When it is true they are not grouped, and MAX picks one
            // value per group.
            sqlQuery.AppendFormat(" {0}(VERSION) as FeatureVersion, {0}(LICENSE_TYPE) as LicenseType, {0}(ADDITIONAL_KEY) as AdditionalKey", getNamesOnly ? "MAX" : string.Empty);
            sqlQuery.Append(@" FROM jalderen_license_inventory left join jalderen_features_description_lut on jalderen_license_inventory.FEATURE_LUT_ID=jalderen_features_description_lut.ID left join jalderen_license_servers on jalderen_license_inventory.LICENSE_SERVER_ID = jalderen_license_servers.ID  ");
            // Rows are limited to ShowInStatistics 'T' and to servers whose ENABLED is not '2'.
            // Rows with a null prefixField value are dropped.
            sqlQuery.Append(" WHERE jalderen_license_inventory.SHOW_IN_STATISTICS = 'T' AND jalderen_license_servers.ENABLED <> '2' AND ");
            sqlQuery.Append(prefixField);
            sqlQuery.Append(" IS NOT NULL ");

            // A null or blank prefix adds no LIKE clause. Otherwise the match is case-insensitive,
            // because both sides are upper-cased, and begins-with, through the trailing % bound
            // below.
            if (prefix != null && prefix.Trim() != "")
            {
                sqlQuery.Append(" and upper( ");
                sqlQuery.Append(prefixField);
                sqlQuery.Append(") like :uproduct ");
            }


            // Unless includeObsolete is true, only licenses with no DATE_TO_UTC are listed.
            if (!includeObsolete.Equals(true))
            {
                sqlQuery.Append(" and jalderen_license_inventory.DATE_TO_UTC IS NULL ");
            }

            if (!serversNames.IsNullOrEmpty())
            {
                sqlQuery.Append(" and jalderen_license_servers.DESCRIPTION in (:servers) ");
            }

            if (!vendorsNames.IsNullOrEmpty())
            {
                sqlQuery.Append(" and jalderen_license_inventory.VENDOR in (:vendors) ");
            }

            // The denied list is ANDed with any servers list, so a server named in both is still
            // left out.
            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                sqlQuery.Append(" AND NOT(jalderen_license_servers.ID in (:denied_servers))");
            }

            if (licenseTypes != null && licenseTypes.Count > 0)
            {
                sqlQuery.Append(" AND LICENSE_TYPE in (:license_types) ");
            }

            if (additionalKey != null && additionalKey.Count > 0)
            {
                sqlQuery.Append(" AND ADDITIONAL_KEY in (:additional_key) ");
            }

            // With getNamesOnly true there is one row per prefixField value. Otherwise there is
            // one row per combination of that value with VERSION, LICENSE_TYPE and ADDITIONAL_KEY.
            sqlQuery.AppendFormat(" GROUP BY {0}", prefixField);
            if (!getNamesOnly)
            {
                sqlQuery.Append(", VERSION, LICENSE_TYPE, ADDITIONAL_KEY");
            }

            // A prefixField other than these two column names adds no ORDER BY, so the row order
            // is then left to the database.
            if (prefixField == "jalderen_license_inventory.NAME")
            {
                sqlQuery.Append(" ORDER BY NAME ");
                if (!getNamesOnly)
                {
                    sqlQuery.Append(",VERSION DESC, LICENSE_TYPE, ADDITIONAL_KEY ");
                }
            }
            else if (prefixField == "jalderen_features_description_lut.DESCRIPTION")
            {
                sqlQuery.Append(" ORDER BY jalderen_features_description_lut.DESCRIPTION ");
            }

            // Pairs each table name written in the SQL text with its Tables constant. The map is
            // passed to CreateSQLQueryFormat together with the text.
            NameValue values = new NameValue()
                {  {"jalderen_license_inventory", Tables.JALDEREN_LICENSE_INVENTORY},
                   {"jalderen_features_description_lut", Tables.JALDEREN_FEATURES_DESCRIPTION_LUT},
                   {"jalderen_license_servers", Tables.JALDEREN_LICENSE_SERVERS}
                };
            

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                var q = session.CreateSQLQueryFormat(sqlQuery, values);

                // Each parameter is bound under exactly the condition that added its placeholder.
                // Binding a name absent from the SQL, or leaving a placeholder unbound, makes the
                // query fail, so these checks must stay in step with the ones above.
                if (prefix != null && prefix.Trim() != "")
                {
                    // Example: prefix " ab " is trimmed and upper-cased to AB, then bound as AB%.
                    q.SetString("uproduct", string.Format("{0}%", prefix.ToUpper().Trim()));
                };

                if (!serversNames.IsNullOrEmpty())
                {
                    q.SetParameterList("servers", serversNames);
                };

                if (!vendorsNames.IsNullOrEmpty())
                {
                    q.SetParameterList("vendors", vendorsNames);
                };

                if (deniedServersIds != null && deniedServersIds.Count > 0)
                {
                    q.SetParameterList("denied_servers", deniedServersIds);
                }

                if (licenseTypes != null && licenseTypes.Count > 0)
                {
                    // License types are bound by their enum names as strings, so LICENSE_TYPE is
                    // compared as text.
                    q.SetParameterList("license_types", licenseTypes.Select(c => c.ToString()).ToArray());
                }

                if (additionalKey != null && additionalKey.Count > 0)
                {
                    q.SetParameterList("additional_key", additionalKey);
                }

                // The scalar aliases must match ProductResponse property names, because
                // AliasToBeanResultTransformer sets properties by alias.
                q.AddScalar("FeatureName", NHibernateUtil.String);
                q.AddScalar("FeatureVersion", NHibernateUtil.String);
                q.AddScalar("ProductName", NHibernateUtil.String);
                q.AddScalar("Vendor", NHibernateUtil.String);
                q.AddScalar("LicenseType", NHibernateUtil.String);
                q.AddScalar("AdditionalKey", NHibernateUtil.String);
                q.AddScalar("ServerName", NHibernateUtil.String);
                q.SetResultTransformer(new AliasToBeanResultTransformer(typeof(ProductResponse)));
                result = q.List<ProductResponse>().ToList();
            }
            return result;
        }

        /// <summary>
        /// Returns sorted, distinct vendor names of licenses on servers whose Enabled is not '2'.
        /// The list can be narrowed to one server by Description, can leave out denied servers, and
        /// keeps only licenses with no DateToUTC when activeOnly is set. Grouping on Vendor removes
        /// duplicates.
        /// </summary>
        public IList<VendorResponse> GetVendorsList(string serverName, List<int> deniedServersIds, bool activeOnly)
        {
            IList<VendorResponse> vendors = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (session.BeginTransaction())
                {
                    IQuery query = null;
                    StringBuilder filterSqlQuery = new StringBuilder("select l.Vendor from License l where l.ParentServer.Enabled <> '2' ");

                    // A null, empty or whitespace-only serverName means all servers. The same flag
                    // decides both adding the clause and binding :server.
                    bool isServerNameEmpty = string.IsNullOrWhiteSpace(serverName);
                    if (!isServerNameEmpty)
                    {
                        filterSqlQuery.Append(" and l.ParentServer.Description = :server ");
                    }

                    if (!deniedServersIds.IsNullOrEmpty())
                    {
                        filterSqlQuery.Append(" and NOT(l.ParentServer.ID in (:servers))");
                    }

                    if (activeOnly)
                    {
                        filterSqlQuery.Append(" and l.DateToUTC = null");
                    }

                    filterSqlQuery.Append(" group by l.Vendor order by l.Vendor");

                    query = session.CreateQuery(filterSqlQuery.ToString().Trim());

                    if (!isServerNameEmpty)
                    {
                        query.SetString("server", serverName);
                    }

                    if (!deniedServersIds.IsNullOrEmpty())
                    {
                        query.SetParameterList("servers", deniedServersIds);
                    }

                    // Each vendor string becomes one VendorResponse, in the order the HQL returns.
                    vendors = query.List<string>().Select(v => new VendorResponse(v)).ToList();
                }
            }
            
            return vendors;
        }

        /// <summary>
        /// Lists licenses with no package, meaning PackageID is null or 0, and no DateToUTC,
        /// leaving out denied servers. Any exception is logged and null is returned instead of a
        /// list, so callers must handle null.
        /// </summary>
        public IList<License> GetLicenseShowList(List<int> deniedServersIds)
        {
            IList<License> licenses = null;
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    IQuery query = null;
                    string filterSqlQuery = @"from License l
                                                                where (l.PackageID is null or l.PackageID=0)
                                                                and l.DateToUTC is null ";

                    // The base text ends in a space, so this clause is appended without one of its
                    // own.
                    if (deniedServersIds != null && deniedServersIds.Count > 0)
                    {
                        filterSqlQuery += "and NOT(l.ParentServer.ID in (:servers))";
                    }

                    query = session.CreateQuery(filterSqlQuery);

                    if (deniedServersIds != null && deniedServersIds.Count > 0)
                    {
                        query.SetParameterList("servers", deniedServersIds);
                    }

                    licenses = query.List<License>();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error retrieving licenses list", e);
                licenses = null;
            }
            return licenses;
        }

        /// <summary>
        /// Returns license availability in license-days over the window. Each quantity row of a
        /// non-packaged, ShowInStatistics 'T' license that overlaps the window is clipped to the
        /// window, and its length in days is multiplied by its quantity; these products are summed.
        /// Example: over a ten-day window, a row starting two days earlier with no end and quantity
        /// 3 is clipped to the full ten days and adds 30. On any error the total stays 0.
        /// </summary>
        public double GetLicenseTotalAvailableTime2(DateTime startTimeUTC, DateTime endTimeUTC)
        {
            double total = 0;

            // Rows in the shared jalderen_tmp_times table are tagged with this key so that concurrent
            // calls only read and delete their own rows. The key comes from local time down to
            // sub-second digits, so two calls in the same tick would share it.
            string key = DateTime.Now.ToString("ddMMyyyyHHmmssffffff");

            try
            {
                StringBuilder strSql = new StringBuilder();
                
                
                // Overlapping rows are copied into the scratch table under key, so the clipping
                // below can update them without touching the source table. A row overlaps when it
                // starts no later than the end and ends no earlier than the start, or has no end.
                strSql.Append("INSERT INTO jalderen_tmp_times (ID, START_UTC, END_UTC, TOTAL_COUNT) ");
                strSql.Append(" SELECT :key, jalderen_license_quantities.DATE_FROM_UTC, jalderen_license_quantities.DATE_TO_UTC, jalderen_license_quantities.QUANTITY ");
                strSql.Append(" FROM jalderen_license_quantities LEFT JOIN jalderen_license_inventory on (jalderen_license_quantities.LICENSE_ID = jalderen_license_inventory.ID)");
                strSql.Append(" WHERE (jalderen_license_inventory.PACKAGE_ID IS NULL OR jalderen_license_inventory.PACKAGE_ID = 0) AND  jalderen_license_inventory.SHOW_IN_STATISTICS = 'T' ");
                strSql.Append(" AND jalderen_license_quantities.DATE_FROM_UTC <= :end AND (jalderen_license_quantities.DATE_TO_UTC >= :start OR jalderen_license_quantities.DATE_TO_UTC IS NULL) ");
                
                NameValue values = new NameValue()
                {  
                    {"jalderen_tmp_times", Tables.JALDEREN_TMP_TIMES},
                    {"jalderen_license_quantities", Tables.JALDEREN_LICENSE_QUANTITIES},
                    {"jalderen_license_inventory", Tables.JALDEREN_LICENSE_INVENTORY},
                };

                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {                    
                    var query = session.CreateSQLQueryFormat(strSql, values);

                    query.SetDateTime("start", startTimeUTC);
                    query.SetDateTime("end", endTimeUTC);
                    query.SetString("key", key);
                    query.ExecuteUpdate();


                    // Adjust start date according to startTime
                    var query2 = session.CreateSQLQuery("UPDATE " + Tables.JALDEREN_TMP_TIMES + " SET START_UTC = :start WHERE START_UTC < :start AND ID = :key");
                    query2.SetString("key", key);
                    query2.SetDateTime("start", startTimeUTC);
                    query2.ExecuteUpdate();


                    // Adjust end date according to endTimeUTC
                    var query3 = session.CreateSQLQuery("UPDATE " + Tables.JALDEREN_TMP_TIMES + " SET END_UTC = :end WHERE (END_UTC > :end OR END_UTC IS NULL) AND ID = :key");
                    // The END_UTC IS NULL case also matters here: open-ended rows get the window
                    // end, so the duration arithmetic below never meets a null end.
                    query3.SetString("key", key);
                    query3.SetDateTime("end", endTimeUTC);
                    query3.ExecuteUpdate();

                    // Default form of the total query. The DBType checks below replace it for
                    // MySql, the three SQL Server types and Oracle. Each form turns the clipped
                    // duration into days, seconds divided by 3600 and 24, times TOTAL_COUNT.
                    string querySelect = "SELECT SUM((datediff(second, START_UTC, END_UTC)*1.0)*TOTAL_COUNT)/3600.0/24.0 FROM " + Tables.JALDEREN_TMP_TIMES + " WHERE ID=:key";

                    // MySql is tested in its own if, and the SQL Server test that follows does not
                    // match it, so the MySql text is kept.
                    if (SessionProducer.Instance.DBType == "MySql")
                    {
                        querySelect = "SELECT SUM(TIMESTAMPDIFF(SECOND,START_UTC,END_UTC)*1.0/3600/24*TOTAL_COUNT) FROM " + Tables.JALDEREN_TMP_TIMES + "  WHERE ID=:key";
                    }

                    if (SessionProducer.Instance.DBType == "SQLEXPRESS" || SessionProducer.Instance.DBType == "SqlServer_WinAuth" || SessionProducer.Instance.DBType == "SqlServer_SQLServerAuth")
                    {
                        querySelect = "SELECT SUM((DATEDIFF(\"ss\", START_UTC, END_UTC))*1.0/3600.0/24*TOTAL_COUNT) FROM " + Tables.JALDEREN_TMP_TIMES + " WHERE ID=:key";
                    }

                    else if (SessionProducer.Instance.DBType == "Oracle")
                    {
                        // on the SYSDATE + (END_UTC - START_UTC) - SYSDATE, WE FIRST DO END_UTC - START_UTC, which give us the difference in the timestamp in number format, then we convert it to date (WHICH SUPPOSE TO BE thE SYSDATE), and then subtract it from
                        // SYSDATE to get the correct number.
                        querySelect = "SELECT ROUND(SUM((sysdate + (END_UTC - START_UTC) - sysdate)*TOTAL_COUNT), 5) FROM " + Tables.JALDEREN_TMP_TIMES + " WHERE ID=:key";
                    }

                    // Despite the variable's name, the value is in days, because each query
                    // divides seconds by 3600 and 24.
                    decimal totalLicMinutes = session.CreateSQLQuery(querySelect).SetString("key", key).UniqueResult<decimal>();


                    // The key's rows are deleted once the sum is read, so a successful call leaves
                    // nothing in the scratch table.
                    session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_TMP_TIMES + " WHERE ID=:key").SetString("key", key).ExecuteUpdate();

                    total = (double)totalLicMinutes;
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Error querying license. Start date (utc): {0} End date (utc): {1}", startTimeUTC.ToString("G"), endTimeUTC.ToString("G")), e);
                
                // Cleanup after a failure uses a fresh session, because the first was disposed
                // when its using block exited. A failure here is only logged, and the method still
                // returns 0.
                try
                {
                    using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                    {
                        session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_TMP_TIMES + " WHERE ID=:key").SetString("key", key).ExecuteUpdate();
                    }
                }
                catch (Exception e1)
                {
                    _logger.Error("Error trying to delete jalderen_tmp_times records after exception", e1);
                }

            }


            _logger.Debug(string.Format("Total Time in days: {0}", Convert.ToString(total)));

            return total;
        }

        /// <summary>
        /// Sets ShowInStatistics to 'T' for the IDs in ShowList and to 'F' for those in
        /// DoNotShowList in one transaction. It then refreshes the customer's feature statistics
        /// cache for every ID touched. It returns true on success and false after logging any
        /// exception; only a null request throws.
        /// </summary>
        public bool UpdateLicenseShowList(UpdateLicensesShowListRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            bool result = false;

            try
            {
                List<int> licenseIds = new List<int>();
                using (var session = SessionProducer.Instance.OpenSession(CustomerName, true))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        if (!request.ShowList.IsNullOrEmpty())
                        {
                            var license = Hql.Table<License>();
                            var @in = Hql.In(license.Column(item => item.ID), Hql.Value(request.ShowList));
                            var upd = Hql.Update(license, @in).Set(license.Column(item => item.ShowInStatistics), Hql.Value('T'));
                            int updateResult = session.ExecuteUpdate(upd);
                            // The IDs are converted with Convert.ToInt32 so they can be passed to
                            // the cache refresh below.
                            licenseIds = request.ShowList.Select(sl => Convert.ToInt32(sl)).ToList();
                            _logger.DebugFormat("{0} records were updated to show in statistics", updateResult);
                        }
                        // This update runs after the 'T' one, so an ID in both lists ends as 'F'.
                        // Union keeps such an ID only once in licenseIds.
                        if (!request.DoNotShowList.IsNullOrEmpty())
                        {
                            var license = Hql.Table<License>();
                            var @in = Hql.In(license.Column(item => item.ID), Hql.Value(request.DoNotShowList));
                            var upd = Hql.Update(license, @in).Set(license.Column(item => item.ShowInStatistics), Hql.Value('F'));
                            int updateResult = session.ExecuteUpdate(upd);
                            licenseIds = licenseIds.Union(request.DoNotShowList.Select(sl => Convert.ToInt32(sl)).ToList()).ToList();
                            _logger.DebugFormat("{0} records were updated not to show in statistics", updateResult);
                        }
                        
                        // Both updates commit together. If either throws before this line, the
                        // transaction is disposed without a commit and the cache is not refreshed.
                        transaction.Commit();
                    }
                }

                // The cache refresh runs after the session is closed. If it throws, the method
                // returns false even though the flag changes are already committed.
                CustomerMapper.Map[CustomerName].CustomerFeaturesStatisticsCache.RefreshFeatures(licenseIds, false);
                result = true;
            }
            catch (Exception e)
            {
                result = false;
                _logger.Error("Can't update licenses' show list", e);
            }
            return result;
        }
    }
}
