/*
 * Computes license-usage totals for group reports, checks whether a user has open license records
 * on a workstation, and runs count and page queries for currently consumed products. GetGroupLevel
 * builds one raw SQL INSERT…SELECT that copies matching usage rows into a levels scratch table,
 * tagged with a per-call key. It then clamps each row's start and end to the request window with
 * two UPDATEs and sums the durations in days using a database-specific expression. The result
 * comes back as a double. On SQL Server the scratch table is a session-local "#" table created in
 * the same session; on other databases the rows go into the permanent table and are deleted by key
 * afterwards. The two active-product methods share BuildActiveProductsRequest and
 * UpdateActiveProducts2Query, and a boolean tells them whether to build the count form or the page
 * form.
 */
using log4net;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic;
using BravaTia.Server.VO;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using static BravaTia.Server.DAL.Repositories.NHibernateHelper;

namespace BravaTia.Server.DAL.Repositories
{
	public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
	{
		/// <summary>
		/// Returns the usage in days; for example, two sessions of 12 hours each inside the window
		/// give 1.0. If any step throws, the error is logged and 0 is returned.
		/// </summary>
		public double GetGroupLevel(GroupLevelsRequest request, int groupID)
		{
			double result = 0;

			// The timestamp string is 20 characters long and marks this call's rows in the scratch
			// table, so every later UPDATE, SELECT and DELETE filters on ID = :key.
			string key = DateTime.Now.ToString("ddMMyyyyHHmmssffffff");
			// On the SQL Server variants the "#" prefix makes the table session-local, so its rows
			// go away with the session. Other databases share a permanent table and need the
			// explicit DELETE at the end.
			bool isTempTable = SessionProducer.Instance.DBType == NHibernateHelper.DBType.SQLEXPRESS || SessionProducer.Instance.DBType == NHibernateHelper.DBType.SqlServer_WinAuth 
				|| SessionProducer.Instance.DBType == NHibernateHelper.DBType.SqlServer_SQLServerAuth;
			try
			{
				IList<int> groups = null;
				// A groupID of -1 leaves groups null, and the query then keeps only usage with
				// GROUP_ID IS NULL. Otherwise the group and all its descendants form the IN list.
				if (groupID != -1) //get group and it's descendants
				{
					GroupRepository gs = new GroupRepository(this.CustomerName);
					groups = gs.GetGroupDescendantIDS(groupID, null);
					groups.Add(groupID);
				}

				StringBuilder sb = new StringBuilder();
				sb.Append("INSERT INTO " + (isTempTable ? "#" : "") + "jalderen_tmp_levels " + (isTempTable ? "WITH (TABLOCKX)" : "")
					+ " (ID, VENDOR, SERVER, NAME, START_UTC, END_UTC, GROUP_ID, GROUP_NAME, PROJECT_ID, PROJECT_NAME, USER_ID, USER_NAME) ");
				// An open session's end is its END_TIME_CANDIDATE, or else :currenttime, which is
				// the earlier of the request end and the current UTC time. The braced and plain
				// table names are replaced through nvalues.
				sb.Append(" SELECT :key, jalderen_license_inventory.VENDOR, jalderen_license_servers.DESCRIPTION, jalderen_license_inventory.NAME," +
						  $" jalderen_used_licenses_hs.START_TIME_UTC, COALESCE(jalderen_used_licenses_hs.END_TIME_UTC, jalderen_used_licenses_hs.END_TIME_CANDIDATE, :currenttime), GROUP_ID, jalderen_groups.NAME," +
						  " jalderen_used_licenses_hs.PROJECT_ID, {jalderen_projects}.NAME, USER_ID, jalderen_users.USER_NAME ");
				sb.Append(" FROM ((jalderen_used_licenses_hs LEFT JOIN jalderen_groups ON jalderen_used_licenses_hs.GROUP_ID = jalderen_groups.ID) ");
				sb.Append(" LEFT JOIN {jalderen_projects} ON jalderen_used_licenses_hs.PROJECT_ID = {jalderen_projects}.ID) ");
				// The comma join, together with the LICENSE_ID = inventory ID test in WHERE, acts
				// as an inner join to inventory.
				sb.Append(" LEFT JOIN jalderen_users ON jalderen_used_licenses_hs.USER_ID = jalderen_users.ID, (jalderen_license_inventory LEFT JOIN jalderen_license_servers ON jalderen_license_inventory.LICENSE_SERVER_ID " +
						  "= jalderen_license_servers.ID) ");
				sb.Append(" WHERE jalderen_used_licenses_hs.LICENSE_ID = jalderen_license_inventory.ID AND jalderen_license_inventory.SHOW_IN_STATISTICS = 'T' AND jalderen_license_servers.ENABLED <> '2' ");

				// When no features are requested, licenses that belong to a package (PACKAGE_ID
				// not null and not 0) are left out.
				if(request.Features == null || request.Features.Count == 0) {
					sb.Append(" AND (jalderen_license_inventory.PACKAGE_ID IS NULL OR jalderen_license_inventory.PACKAGE_ID = 0 ) ");
				}

				// This is an overlap test with the window. If the window is 10:00–11:00, a session
				// from 9:00 to 10:30 is kept and one from 9:00 to 9:59 is dropped. An open session
				// with no candidate end is always kept if it started by the window end.
				sb.Append(" AND jalderen_used_licenses_hs.START_TIME_UTC <= :end AND ((jalderen_used_licenses_hs.END_TIME_UTC IS NULL AND (jalderen_used_licenses_hs.END_TIME_CANDIDATE IS NULL OR " +
						  "jalderen_used_licenses_hs.END_TIME_CANDIDATE >= :start)) OR jalderen_used_licenses_hs.END_TIME_UTC >= :start) ");

				// Parameter names carry the feature index (feature_name0, feature_vendor1, …), so
				// each OR branch binds its own values. The same dictionary later holds the
				// additional_key parameters.
				Dictionary<string, string> featureParameters = new Dictionary<string, string>();
				List<string> featuresInClause = null;
				if (!request.Features.IsNullOrEmpty())
				{
					featuresInClause = new List<string>(request.Features.Count);
					string licenseTypeClause = string.Empty;
					string additionalKeyClause = string.Empty;
					string productServerClause = string.Empty;
					string productVendorClause = string.Empty;
					for (int i = 0; i < request.Features.Count; i++)
					{
						licenseTypeClause = string.Empty;
						additionalKeyClause = string.Empty;
						productServerClause = string.Empty;
						productVendorClause = string.Empty;
						if (!string.IsNullOrWhiteSpace(request.Features[i].Server))
						{
							productServerClause = string.Format(" AND jalderen_license_servers.DESCRIPTION = :feature_server{0}", i);
							featureParameters.Add("feature_server" + i, request.Features[i].Server);
						}
						if (!string.IsNullOrWhiteSpace(request.Features[i].Vendor))
						{
							productVendorClause = string.Format(" AND jalderen_license_inventory.VENDOR = :feature_vendor{0}", i);
							featureParameters.Add("feature_vendor" + i, request.Features[i].Vendor);
						}
						if (request.Features[i].LicenseType != null)
						{
							// The license type is written into the SQL as quoted text from
							// ToString rather than bound as a parameter.
							licenseTypeClause =  string.Format(" AND jalderen_license_inventory.LICENSE_TYPE = '{0}'", request.Features[i].LicenseType.ToString());
						}
						if(!string.IsNullOrWhiteSpace(request.Features[i].AdditionalKey))
						{
							additionalKeyClause = string.Format(" AND jalderen_license_inventory.ADDITIONAL_KEY = :feature_additional_key{0}", i);
							featureParameters.Add("feature_additional_key" + i, request.Features[i].AdditionalKey);
						}

						featureParameters.Add("feature_name" + i, request.Features[i].Feature ?? string.Empty);
						// "AllVersions" matches any version, and a non-blank version must match
						// exactly. A blank version matches only rows whose VERSION is NULL or
						// empty, for example NAME = :feature_name0 AND (VERSION IS NULL OR VERSION
						// = '').
						if (request.Features[i].Version == "AllVersions")
						{
							featuresInClause.Add(string.Format("(jalderen_license_inventory.NAME = :feature_name{0}{1}{2}{3}{4})", i,
								licenseTypeClause, additionalKeyClause, productServerClause, productVendorClause));
						}
						else if (!string.IsNullOrWhiteSpace(request.Features[i].Version))
						{
							featureParameters.Add("feature_version" + i, request.Features[i].Version);
							featuresInClause.Add(string.Format("(jalderen_license_inventory.NAME = :feature_name{0} AND jalderen_license_inventory.VERSION = :feature_version{1}{2}{3}{4}{5})",
								i, i, licenseTypeClause, additionalKeyClause, productServerClause, productVendorClause));
						}
						else
						{
							featuresInClause.Add(string.Format("(jalderen_license_inventory.NAME = :feature_name{0} AND (jalderen_license_inventory.VERSION IS NULL OR jalderen_license_inventory.VERSION = ''){1}" +
								"{2}{3}{4})", i, licenseTypeClause, additionalKeyClause, productServerClause, productVendorClause));
						}
					}
					// Each feature branch is already parenthesised, so joining them with OR and
					// wrapping the whole lets a row match any one feature.
					sb.Append(string.Format(" AND ({0}) ", string.Join(" OR ", featuresInClause)));
				}

				// The request-wide vendor, license-type and server filters apply only when there
				// are no features, because each feature carries its own filters.
				if (request.Features.IsNullOrEmpty() && !string.IsNullOrWhiteSpace(request.Vendor))
				{
					sb.Append(" AND jalderen_license_inventory.VENDOR = :vendor ");
				}

				if (request.Features.IsNullOrEmpty() && !request.LicenseTypes.IsNullOrEmpty())
				{
					sb.Append(" AND LICENSE_TYPE in (:license_types)");
				}
				if (request.Features.IsNullOrEmpty() && !string.IsNullOrWhiteSpace(request.ServerName))
				{
					sb.Append(" AND jalderen_license_servers.DESCRIPTION = :server ");
				}

				if (groups != null && groups.Count > 0)
				{
					sb.Append(" AND GROUP_ID IN (:groupids) ");
				}
				else
				{
					sb.Append(" AND GROUP_ID IS NULL ");
				}

				// Each additional key becomes a LIKE '%key%' substring test, and the tests are
				// OR-combined. They are named additional_key0, additional_key1, …, so they cannot
				// clash with the feature_ names.
				if (request.Features.IsNullOrEmpty() && !request.AdditionalKey.IsNullOrEmpty())
				{
					List<string> keyFilter = new List<string>();
					foreach(var key1 in request.AdditionalKey)
					{
						string parameterName = "additional_key" + keyFilter.Count;
						keyFilter.Add(string.Format("jalderen_license_inventory.ADDITIONAL_KEY like :{0}", parameterName));
						featureParameters.Add(parameterName, "%" + key1 + "%");
					}
					sb.Append(string.Format(" AND ({0}) ", string.Join(" OR ", keyFilter.ToArray())));
				}
				NameValue nvalues = new NameValue
				{
					{ "jalderen_tmp_levels", Tables.JALDEREN_TMP_LEVELS },
					{ "jalderen_license_servers", Tables.JALDEREN_LICENSE_SERVERS },
					{ "jalderen_license_inventory", Tables.JALDEREN_LICENSE_INVENTORY },
					{ "jalderen_used_licenses_hs", Tables.JALDEREN_USED_LICENSES_HS },
					{ "jalderen_groups", Tables.JALDEREN_GROUPS },
					{ "{jalderen_projects}", Tables.JALDEREN_PROJECTS },
					{ "jalderen_projects_usage", Tables.JALDEREN_PROJECTS_USAGE },
					{ "jalderen_users", Tables.JALDEREN_USERS }
				};
				using (ISession s = SessionProducer.Instance.OpenSession(this.CustomerName, false))
				{
					using (s.BeginTransaction())
					{
						if (isTempTable)
						{
							// The temp table must exist in this same session before the INSERT
							// runs, because a "#" table is visible only to its own session.
							CreateSQLServerTmpTable(s);
						}
						var res = s.CreateSQLQueryFormat(sb, nvalues);
						res.SetDateTime("start", request.StartTimeUTC);
						res.SetDateTime("end", request.EndTimeUTC);
						res.SetString("key", key);
						res.SetDateTime("currenttime", request.EndTimeUTC.MinOf(DateTime.UtcNow));
						foreach (var parameter in featureParameters)
						{
							res.SetString(parameter.Key, parameter.Value);
						}
						// Parameters are bound only under the same conditions that added their
						// placeholders, so each name in the SQL has a value and none is set that
						// the SQL lacks.
						if (request.Features.IsNullOrEmpty())
						{
							if (!string.IsNullOrWhiteSpace(request.Vendor))
							{
								res.SetString("vendor", request.Vendor);
							}
							if (!string.IsNullOrWhiteSpace(request.ServerName))
							{
								res.SetString("server", request.ServerName);
							}
						}
						if (!groups.IsNullOrEmpty())
						{
							res.SetParameterList("groupids", groups);
						}
						if (request.Features.IsNullOrEmpty() && !request.LicenseTypes.IsNullOrEmpty())
						{
							res.SetParameterList("license_types", request.LicenseTypes.Select(l => l.ToString()));
						}
						//We need add start and end time in as the same with TABLE jalderen_used_licenses_hs because we doesn't have this in join above
						res.ExecuteUpdate();

						// Rows that started before the window are moved to the window start; the
						// next UPDATE moves ends that fall after the window to the window end. For
						// a 10:00–11:00 window, a session from 9:00 to 12:00 becomes 10:00–11:00,
						// which is about 0.0417 days.
						res = s.CreateSQLQuery("UPDATE " + (isTempTable ? "#" : "") + Tables.JALDEREN_TMP_LEVELS + " SET START_UTC = :start WHERE START_UTC < :start AND ID = :key");
						res.SetString("key", key);
						res.SetDateTime("start", request.StartTimeUTC);
						res.ExecuteUpdate();

						res = s.CreateSQLQuery("UPDATE " + (isTempTable ? "#" : "") + Tables.JALDEREN_TMP_LEVELS + " SET END_UTC = :end WHERE END_UTC IS NOT NULL AND END_UTC > :end "
							+ " AND ID = :key");
						res.SetString("key", key);
						res.SetDateTime("end", request.EndTimeUTC);
						res.ExecuteUpdate();
						// This generic form subtracts the dates directly and reads the permanent
						// table name without "#". The branches below replace it for SQL Server,
						// Oracle and MySQL.
						String sql = "SELECT SUM (END_UTC - START_UTC) FROM " + Tables.JALDEREN_TMP_LEVELS + " WHERE ID=:key";
						if (SessionProducer.Instance.DBType == NHibernateHelper.DBType.SQLEXPRESS || SessionProducer.Instance.DBType == NHibernateHelper.DBType.SqlServer_WinAuth || SessionProducer.Instance.DBType == NHibernateHelper.DBType.SqlServer_SQLServerAuth)
						{
							// DATEDIFF gives whole seconds, which are cast to numeric before
							// summing and divided by 3600 and 24 to give days.
							sql = "SELECT SUM(cast (DATEDIFF(\"ss\", START_UTC, END_UTC) as numeric ))*1.0/3600/24 FROM " + (isTempTable ? "#" : "") + Tables.JALDEREN_TMP_LEVELS + " WHERE ID=:key";
						}
						else if (SessionProducer.Instance.DBType == NHibernateHelper.DBType.Oracle)
						{
							// In Oracle, subtracting dates yields days; adding the difference to
							// sysdate and subtracting sysdate again, then rounding to 5 decimals,
							// keeps the value as a day count.
							sql = "SELECT ROUND(SUM(sysdate + (END_UTC - START_UTC) - sysdate), 5) FROM " + Tables.JALDEREN_TMP_LEVELS + " WHERE ID=:key";
						}
						else if (SessionProducer.Instance.DBType == NHibernateHelper.DBType.MySql)
						{
							sql = "SELECT SUM(TIMESTAMPDIFF(SECOND, START_UTC, END_UTC))*1.0/3600/24 FROM " + Tables.JALDEREN_TMP_LEVELS + " WHERE ID=:key";
						}

						decimal d = s.CreateSQLQuery(sql).SetString("key", key).UniqueResult<decimal>();
						// Only the permanent table needs cleanup; the delete is limited to this
						// call's key, so rows written by other calls are untouched.
						if (!isTempTable)
						{
							s.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_TMP_LEVELS + " WHERE ID=:key").SetString("key", key).ExecuteUpdate();
						}
						result = (double)d;
					}
				}
			}
			catch (Exception e)
			{
				// The log message lists the features, vendor, server and UTC window, so the
				// failing request can be identified.
				_logger.Error(string.Format("Error querying group levels of features: {0} vendor: {1} server {2}. Start date (utc): {3} End date (utc): {4}", 
					request.Features == null ? string.Empty : string.Join(", ", request.Features), request.Vendor, request.ServerName, 
					request.StartTimeUTC.ToString("G"), request.EndTimeUTC.ToString("G")), e);
			}
			return result;
		}

		/// <summary>
		/// Creates the session-local table whose columns match the INSERT column list; the
		/// nvarchar(30) ID column holds the 20-character key.
		/// </summary>
		private void CreateSQLServerTmpTable(ISession session)
		{
			string sql = @"CREATE TABLE [dbo].[#JALDEREN_TMP_LEVELS](
	                                        [ID] [nvarchar](30) NOT NULL,
	                                        [VENDOR] [nvarchar](100) NOT NULL,
	                                        [SERVER] [nvarchar](255) NOT NULL,
	                                        [NAME] [nvarchar](100) NOT NULL,
	                                        [START_UTC] [datetime] NOT NULL,
	                                        [END_UTC] [datetime] NULL,
	                                        [GROUP_ID] [int] NULL,
	                                        [GROUP_NAME] [nvarchar](100) NULL,
	                                        [PROJECT_ID] [int] NULL,
	                                        [PROJECT_NAME] [nvarchar](50) NULL,
	                                        [USER_ID] [int] NULL,
	                                        [USER_NAME] [nvarchar](100) NULL
                                        ) ";
			session.CreateSQLQuery(sql).ExecuteUpdate();
		}
		
		/// <summary>
		/// Passes false for the lifetime check, so any open record of the user on the workstation
		/// counts, however recently it started.
		/// </summary>
		public bool FeaturesExistForUserWorkstation(string workstation, User user)
		{
			var result = false;
			using (var session = SessionProducer.Instance.OpenSession(this.CustomerName, false))
			{
				using (var tx = session.BeginTransaction())
				{
					var count = BuildFeatureQueryForUserWorkstation(workstation, user, session, false).RowCount();
					_logger.DebugFormat("Found {0} features for user: {1}, workstation: {2}", count, user.UserName, workstation);
					result = count > 0;
				}
			}
			return result;
		}

		/// <summary>
		/// Selects records of the given user that are still open (EndTime null) on the workstation,
		/// either by exact name or by a dotted form. For example, "pc1" matches "pc1" and
		/// "pc1.corp" but not "pc10".
		/// </summary>
		private IQueryOver<LicenseInUseHS, LicenseInUseHS> BuildFeatureQueryForUserWorkstation(string workstation, User user, ISession session, 
			bool checkMinimumProjectLifetime = true)
		{
			LicenseInUseHS licenseInUseAlias = null;
			var query = session.QueryOver(() => licenseInUseAlias);
			query.Where(() => licenseInUseAlias.LicenseUser == user && licenseInUseAlias.EndTime == null);

			var disjunction = new Disjunction();
			disjunction.Add(() => licenseInUseAlias.Workstation == workstation);
			disjunction.Add(Restrictions.On(() => licenseInUseAlias.Workstation).IsLike($"{workstation}.%"));
			query.Where(disjunction);

			// Keeps only records that started more than the configured number of minutes ago. With
			// a setting of 15, a record started 10 minutes ago is excluded; the -1 default puts
			// the cutoff one minute in the future.
			if (checkMinimumProjectLifetime)
			{
				var config = CustomerMapper.Map[CustomerName].Config;
				int timeInMinutes = config.GetInt("minimum_project_lifetime_in_minutes", -1);
				var latestTime = DateTime.UtcNow.AddMinutes(-timeInMinutes);
				query.Where(() => licenseInUseAlias.StartTime < latestTime);
			}
			return query;
		}

		/// <summary>
		/// Builds the count form of the active-products query. It returns -1 when the query fails
		/// or the scalar is null.
		/// </summary>
		public long GetTotalActiveProducts(List<int> deniedServersIds, CurrentlyConsumedLicensesRequest request)
		{

			long retVal = -1;

			try
			{
				string sb = BuildActiveProductsRequest(deniedServersIds, request, true);

				using (ISession s = SessionProducer.Instance.OpenSession(this.CustomerName))
				{
					using (s.BeginTransaction())
					{
						var res = s.CreateSQLQuery(sb);

						//set query parameters
						this.UpdateActiveProducts2Query(res, deniedServersIds, request, true);

						//if result is IDBNull, cannot convert to long, hence the 'if'
						var scalarResult = res.UniqueResult();
						// A database NULL comes back as a null scalar, so retVal keeps -1 instead
						// of being converted.
						if (scalarResult != null)
							retVal = Convert.ToInt64(scalarResult);
					}
				}
			}
			catch (Exception exception)
			{
				_logger.Error("Error retrieving license manager status", exception);
			}

			return retVal;
		}

		/// <summary>
		/// Builds the page form, passing columnsPermissions to the parameter step. It returns null
		/// if anything throws.
		/// </summary>
		public IList<CurrentlyConsumedLicense> GetActiveProductsPerPage(List<int> deniedServersIds, CurrentlyConsumedLicensesRequest request, Dictionary<string, string> columnsPermissions)
		{
			IList<CurrentlyConsumedLicense> lstResults = null;

			try
			{
				string sb = BuildActiveProductsRequest(deniedServersIds, request, false);

				using (ISession s = SessionProducer.Instance.OpenSession(this.CustomerName))
				{
					using (s.BeginTransaction())
					{
						var res = s.CreateSQLQuery(sb);

						//set query parameters
						this.UpdateActiveProducts2Query(res, deniedServersIds, request, false, columnsPermissions);

						lstResults = res.List<CurrentlyConsumedLicense>();
					}
				}
			}
			catch (Exception exception)
			{
				_logger.Error("Error GetActiveProductsPerPage", exception);
			}

			return lstResults;
		}
	}
}
