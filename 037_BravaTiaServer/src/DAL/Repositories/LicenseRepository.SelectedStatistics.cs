/*
 * Reads license statistics from the customer's database through NHibernate sessions, each method
 * opening and disposing its own session. GetSelectedStatisticsResponse turns its optional filters
 * into flags, passes them to BuildSelectedStatisticsSQL to assemble a native SQL text with
 * matching optional clauses, then binds only the parameters whose placeholders were emitted and
 * maps the columns onto SelectedStatisticsResponse. The builder and the caller must agree on every
 * flag, since a placeholder without a bound value, or a bound value without a placeholder, breaks
 * the query. GetFeaturesDescriptions pairs license names with their feature descriptions through a
 * QueryOver join. GetLicensesInformation builds an HQL query whose where/and clauses depend on
 * which request fields are filled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;


namespace BravaTia.Server.DAL.Repositories
{
    public sealed partial class LicenseRepository : RepositoryBase<License, int?>
    {
        /// <summary>
        /// Returns licenses by specified filters
        /// </summary> 
        /// <param name="feature">Feature name</param>
        /// <param name="version">Feature version</param>
        /// <param name="server">Server description</param>
        /// <param name="vendor">Vendor name</param>
        /// <param name="deniedServersIds">IDs of servers, that should be ignored in the query</param>
        /// <param name="licenseType">Type of license</param>
        /// <param name="additionalKey">RLM additional key</param>
        /// <returns></returns>
        public IList<SelectedStatisticsResponse> GetSelectedStatisticsResponse(string feature, string version,
            string server, string vendor, List<int> deniedServersIds, BravaTia.Shared.Public.Enums.LicenseTypes? licenseType = null, string additionalKey = null)
        {
            IList<SelectedStatisticsResponse> result = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (session.BeginTransaction())
                {
                    // Flags decide both which clauses the SQL gets and which parameters are bound
                    // below. Version examples: "AllVersions" (after trimming) sets neither version
                    // flag, so there is no version filter; null or "" sets byEmptyVersion; " 2.0 "
                    // sets byVersion and binds "2.0"; whitespace-only "  " sets byVersion and
                    // binds "". The two version flags can never both be true.
                    var byServer = !string.IsNullOrEmpty(server);
                    var byVendor = !string.IsNullOrEmpty(vendor);
                    var byVersion = !string.IsNullOrEmpty(version) && version.Trim() != "AllVersions";
                    var byEmptyVersion = string.IsNullOrEmpty(version);
                    var byLicenseType = licenseType != null;
                    // Additional key uses IsNullOrWhiteSpace, unlike server and vendor, and its
                    // value is bound untrimmed.
                    var byAdditionalKey = !string.IsNullOrWhiteSpace(additionalKey);

                    // The same flags go to the builder so that every placeholder it writes gets a
                    // value here.
                    string sqlText = BuildSelectedStatisticsSQL(byServer, byVendor, deniedServersIds, byVersion, byEmptyVersion, byLicenseType, byAdditionalKey);


                    var sqlQuery = session.CreateSQLQuery(sqlText);
                    // Feature is always bound because both subqueries always filter on :feat; a
                    // null feature makes Trim throw.
                    sqlQuery.SetString("feat", feature.Trim());
                    if (byVersion)
                    {
                        sqlQuery.SetString("version", version.Trim());
                    }
                    if (byServer)
                    {
                        sqlQuery.SetString("serv", server.Trim());
                    }
                    if (byVendor)
                    {
                        sqlQuery.SetString("vend", vendor.Trim());
                    }
                    if (byLicenseType)
                    {
                        // A nullable enum's ToString yields the member name, which is compared as
                        // text with the LICENSE_TYPE column.
                        sqlQuery.SetString("license_type", licenseType.ToString());
                    }
                    if (byAdditionalKey)
                    {
                        sqlQuery.SetString("additional_key", additionalKey);
                    }
                    // The list is bound only when non-empty, matching the builder, which omits the
                    // IN clause for a null or empty list.
                    if (deniedServersIds != null && deniedServersIds.Count > 0)
                    {
                        sqlQuery.SetParameterList("servers", deniedServersIds);
                    }

                    
                    // The declared scalars must match the aliases of the outer select, which only
                    // includes ServerName and VendorName when their filters are on; hence one
                    // scalar set per server/vendor combination.
                    if (byServer && byVendor)
                    {
                        // Sums are declared as Int64 and AliasToBean copies each alias onto the
                        // property of the same name.
                        result = sqlQuery.AddScalar("ServerName", NHibernate.NHibernateUtil.String)
                            .AddScalar("VendorName", NHibernate.NHibernateUtil.String)
                            .AddScalar("FeatureName", NHibernate.NHibernateUtil.String)
                            .AddScalar("FeatureVersion", NHibernate.NHibernateUtil.String)
                            .AddScalar("ProductName", NHibernate.NHibernateUtil.String)
                            .AddScalar("Quantity", NHibernate.NHibernateUtil.Int64)
                            .AddScalar("UsedLicenses", NHibernate.NHibernateUtil.Int64)
                            .AddScalar("BorrowedLicenses", NHibernate.NHibernateUtil.Int64)
                            .SetResultTransformer(Transformers.AliasToBean(typeof(SelectedStatisticsResponse))).List<SelectedStatisticsResponse>();
                    }
                    else if (byServer && !byVendor)
                    {
                        // Server filter only: VendorName is not selected, so it is not declared.
                        result = sqlQuery.AddScalar("ServerName", NHibernate.NHibernateUtil.String)
                            .AddScalar("FeatureName", NHibernate.NHibernateUtil.String)
                            .AddScalar("FeatureVersion", NHibernate.NHibernateUtil.String)
                            .AddScalar("ProductName", NHibernate.NHibernateUtil.String)
                            .AddScalar("Quantity", NHibernate.NHibernateUtil.Int64)
                            .AddScalar("UsedLicenses", NHibernate.NHibernateUtil.Int64)
                            .AddScalar("BorrowedLicenses", NHibernate.NHibernateUtil.Int64)
                            .SetResultTransformer(Transformers.AliasToBean(typeof(SelectedStatisticsResponse))).List<SelectedStatisticsResponse>();

                    }
                    else if (!byServer && byVendor)
                    {
                        // Vendor filter only: ServerName is not selected, so it is not declared.
                        result = sqlQuery.AddScalar("VendorName", NHibernate.NHibernateUtil.String)
                            .AddScalar("FeatureName", NHibernate.NHibernateUtil.String)
                            .AddScalar("FeatureVersion", NHibernate.NHibernateUtil.String)
                            .AddScalar("ProductName", NHibernate.NHibernateUtil.String)
                            .AddScalar("Quantity", NHibernate.NHibernateUtil.Int64)
                            .AddScalar("UsedLicenses", NHibernate.NHibernateUtil.Int64)
                            .AddScalar("BorrowedLicenses", NHibernate.NHibernateUtil.Int64)
                            .SetResultTransformer(Transformers.AliasToBean(typeof(SelectedStatisticsResponse))).List<SelectedStatisticsResponse>();
                    }
                    else
                    {
                        // Neither server nor vendor: only the feature columns and the three totals
                        // come back.
                        result = sqlQuery.AddScalar("FeatureName", NHibernate.NHibernateUtil.String)
                            .AddScalar("FeatureVersion", NHibernate.NHibernateUtil.String)
                            .AddScalar("ProductName", NHibernate.NHibernateUtil.String)
                            .AddScalar("Quantity", NHibernate.NHibernateUtil.Int64)
                            .AddScalar("UsedLicenses", NHibernate.NHibernateUtil.Int64)
                            .AddScalar("BorrowedLicenses", NHibernate.NHibernateUtil.Int64)
                            .SetResultTransformer(Transformers.AliasToBean(typeof(SelectedStatisticsResponse))).List<SelectedStatisticsResponse>();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Build single statistics query
        /// </summary>        
        /// <param name="byServer">True if filter by server should be included</param>
        /// <param name="byVendor">True if filter by vendor should be included</param>
        /// <param name="deniedServersIds">Ids of servers, that are hidden for current user</param>
        /// <param name="byVersion">True if filter by version should be included</param>
        /// <param name="byEmptyVersion">True if filter by empty version should be included</param>
        /// <param name="byLicenseType">True if filter by license type should be included</param>
        /// <param name="byAdditionalKey">True if filter by additional key should be included</param>
        /// <returns></returns>
        private string BuildSelectedStatisticsSQL(bool byServer, bool byVendor, List<int> deniedServersIds,
            bool byVersion, bool byEmptyVersion, bool byLicenseType, bool byAdditionalKey)
        {
            // Shape of the query: subquery A totals current inventory quantity per feature,
            // version and product, plus the optional server, vendor and type keys; subquery B
            // totals open used and borrowed counts per feature and version on the same optional
            // keys; A is left-joined to B and regrouped so that features with no usage still
            // appear with 0.
            StringBuilder sql = new StringBuilder();
            // Each optional column ends with ", " so the fixed column list can follow directly.
            sql.Append("select ");
            if (byServer)
            {
                sql.Append(" A.SERVER_DESCRIPTION as ServerName, ");
            }
            if (byVendor)
            {
                sql.Append(" A.VENDOR as VendorName, ");
            }
            if (byLicenseType)
            {
                sql.Append(" A.LICENSE_TYPE as LicenseType, ");
            }
            // COALESCE turns the null sums from an unmatched left join into 0.
            sql.Append(" A.NAME as FeatureName, A.VERSION as FeatureVersion, A.PRODUCT as ProductName, " +
                       "COALESCE(sum(A.FEATURE_QUANTITY), 0) as Quantity, COALESCE(sum(NUM_OF_LIC), 0) as UsedLicenses, "
                       + "COALESCE(sum(BORROW), 0) as BorrowedLicenses from (");

            // Subquery A keeps only inventory rows with no DATE_TO_UTC, SHOW_IN_STATISTICS 'T', an
            // enabled server and the requested feature name.
            sql.Append("SELECT ");
            if (byServer)
            {
                sql.Append(" jalderen_license_servers.DESCRIPTION as SERVER_DESCRIPTION, ");
            }
            if (byVendor)
            {
                sql.Append(" jalderen_license_inventory.VENDOR, ");
            }
            if (byLicenseType)
            {
                sql.Append(" jalderen_license_inventory.LICENSE_TYPE, ");
            }
            sql.Append(" jalderen_features_description_lut.DESCRIPTION as PRODUCT, NAME, VERSION, sum(QUANTITY) as FEATURE_QUANTITY\r\n" +
                      "\t\t\t\t\t\t\t FROM jalderen_license_inventory \r\n" +
                      "\t\t\t\t\t\t\t left join jalderen_features_description_lut on jalderen_features_description_lut.ID = jalderen_license_inventory.FEATURE_LUT_ID \r\n" +
                      "\t\t\t\t\t\t\t left join jalderen_license_servers          on jalderen_license_inventory.LICENSE_SERVER_ID = jalderen_license_servers.ID \r\n" +
                      "\t\t\t\t\t\t\t where jalderen_license_inventory.DATE_TO_UTC is null and jalderen_license_inventory.SHOW_IN_STATISTICS = 'T' and NAME = :feat and jalderen_license_servers.ENABLED = '1'");


            // byVersion and byEmptyVersion are exclusive, so at most one of these two clauses is
            // added.
            if (byVersion)
            {
                sql.Append(" and VERSION = :version");
            }
            if (byEmptyVersion)
            {
                sql.Append(" and (VERSION is null or VERSION = '')");
            }
            if (byServer)
            {
                sql.Append(" and jalderen_license_servers.DESCRIPTION = :serv ");
            }
            if (byVendor)
            {
                sql.Append(" and jalderen_license_inventory.VENDOR = :vend  ");
            }
            if (byLicenseType)
            {
                sql.Append(" and jalderen_license_inventory.LICENSE_TYPE = :license_type  ");
            }
            if (byAdditionalKey)
            {
                // This clause is added to subquery A only.
                sql.Append(" and jalderen_license_inventory.ADDITIONAL_KEY = :additional_key  ");
            }
            // Skipped for a null or empty list, so the caller binds :servers only when this clause
            // exists.
            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                sql.Append(" and not( jalderen_license_servers.ID IN (:servers))");
            }

            // Every optional column selected in A must also be a grouping key here, in the same
            // flag order as the select.
            sql.Append(" group by NAME, VERSION, jalderen_features_description_lut.DESCRIPTION ");
            if (byServer)
            {
                sql.Append(" ,jalderen_license_servers.DESCRIPTION ");
            }
            if (byVendor)
            {
                sql.Append(" ,jalderen_license_inventory.VENDOR ");
            }
            if (byLicenseType)
            {
                sql.Append(" ,jalderen_license_inventory.LICENSE_TYPE ");
            }

            // Left join keeps A rows with no matching usage in B.
            sql.Append(" ) A " + " left join" +
                      " (select ");

            if (byServer)
            {
                sql.Append(" DESCRIPTION, ");
            }
            if (byVendor)
            {
                sql.Append(" jalderen_license_inventory.VENDOR, ");
            }
            if (byLicenseType)
            {
                sql.Append(" LICENSE_TYPE, ");
            }
            // Subquery B counts used-license rows that are still open (END_TIME_UTC and
            // END_TIME_CANDIDATE both null) on current, visible inventory of the same feature.
            sql.Append("sum(BORROWED) as BORROW, sum(NUM_OF_LICENSES) as NUM_OF_LIC , jalderen_license_inventory.NAME as NAME, jalderen_license_inventory.VERSION as VERSION \r\n" +
                      "\t\t\t\t\t\t\tfrom jalderen_used_licenses \r\n" +
                      "\t\t\t\t\t\t\tleft join jalderen_license_inventory on jalderen_license_inventory.ID = jalderen_used_licenses.LICENSE_ID\r\n" +
                      "\t\t\t\t\t\t\tleft join jalderen_license_servers   on jalderen_license_inventory.LICENSE_SERVER_ID = jalderen_license_servers.ID\r\n" +
                      "\t\t\t\t\t\t\twhere jalderen_license_inventory.DATE_TO_UTC is null and jalderen_used_licenses.END_TIME_CANDIDATE is null and jalderen_license_inventory.SHOW_IN_STATISTICS = 'T' and jalderen_license_inventory.NAME = :feat and jalderen_used_licenses.END_TIME_UTC is null ");

            if (byVersion)
            {
                // Here null versions also pass, and there is no empty-version clause. Example:
                // with version null, A holds only null or '' versions while B is grouped over
                // every version, and the version condition of the join then keeps only B rows
                // whose version matches A's.
                sql.Append(" and (jalderen_license_inventory.VERSION is null or jalderen_license_inventory.VERSION = :version)");
            }
            if (byServer)
            {
                sql.Append(" and jalderen_license_servers.DESCRIPTION = :serv ");
            }
            if (byVendor)
            {
                sql.Append(" and jalderen_license_inventory.VENDOR = :vend ");
            }
            if (byLicenseType)
            {
                sql.Append(" and jalderen_license_inventory.LICENSE_TYPE = :license_type ");
            }
            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                sql.Append(" and not( jalderen_license_servers.ID IN (:servers))");
            }

            // B is grouped by exactly the keys used in the join below, so each A row meets at most
            // one B row.
            sql.Append(" group by jalderen_license_inventory.NAME, jalderen_license_inventory.VERSION ");
            if (byServer)
            {
                sql.Append(" ,jalderen_license_servers.DESCRIPTION ");
            }
            if (byVendor)
            {
                sql.Append(" ,jalderen_license_inventory.VENDOR ");
            }
            if (byLicenseType)
            {
                sql.Append(" ,jalderen_license_inventory.LICENSE_TYPE ");
            }


            // Two null versions must be matched explicitly because "=" never matches null to null
            // in SQL.
            sql.Append(" ) B " +
                      " on  A.NAME = B.NAME and ((A.VERSION is null and B.VERSION is null) OR A.VERSION = B.VERSION) ");
            if (byServer)
            {
                sql.Append(" and A.SERVER_DESCRIPTION = B.DESCRIPTION ");
            }
            if (byVendor)
            {
                sql.Append(" and A.VENDOR = B.VENDOR ");
            }
            if (byLicenseType)
            {
                sql.Append(" and A.LICENSE_TYPE = B.LICENSE_TYPE ");
            }

            // The outer grouping uses the same keys as A, so each result row comes from one A
            // group.
            sql.Append(" group by A.NAME, A.VERSION, A.PRODUCT ");
            if (byServer)
            {
                sql.Append(" , A.SERVER_DESCRIPTION ");
            }
            if (byVendor)
            {
                sql.Append(" , A.VENDOR ");
            }
            if (byLicenseType)
            {
                sql.Append(" , A.LICENSE_TYPE ");
            }

           
            // The SQL above names tables by these lowercase keys; each pair maps a key to a Tables
            // value, and the used-licenses key maps to the _HS constant.
            NameValue tablesToReplace = new NameValue 
            { 
                { "jalderen_license_servers", Tables.JALDEREN_LICENSE_SERVERS }, 
                { "jalderen_license_inventory", Tables.JALDEREN_LICENSE_INVENTORY }, 
                { "jalderen_features_description_lut", Tables.JALDEREN_FEATURES_DESCRIPTION_LUT }, 
                { "jalderen_used_licenses", Tables.JALDEREN_USED_LICENSES_HS } 
            };

            return sql.Replace(tablesToReplace).ToString();
        }

        /// <summary>
        /// Returns the list of feature descriptions corresponded to licenses from the given list
        /// </summary>
        /// <param name="features">List of licenses, corresponded to features</param>
        /// <param name="vendor">Vendor of feature product</param>
        /// <returns></returns>
        public IList<IdName> GetFeaturesDescriptions(List<LicenseHeader> features, string vendor)
        {
            IList<IdName> result = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (session.BeginTransaction())
                {
                    License licenseAlias = null;
                    FeatureDescription featureDescriptionAlias = null;
                    IdName idNameAlias = null;

                    // Licenses are limited to the IDs of the given headers and joined to their
                    // description; grouping by name and description collapses duplicates. The
                    // license name goes into IdName.Name and the description into IdName.Id. A
                    // null features list makes Select throw.
                    result = session.QueryOver(() => licenseAlias)
                        .JoinAlias(() => licenseAlias.DescriptionObj, () => featureDescriptionAlias)
                        .Where(x => x.ID.IsIn(features.Select(f => f.ID).ToList()))
                        .SelectList(list => list
                                .SelectGroup(x => x.Name).WithAlias(() => idNameAlias.Name)
                                .SelectGroup(() => featureDescriptionAlias.Description).WithAlias(() => idNameAlias.Id))
                    .TransformUsing(Transformers.AliasToBean<IdName>())
                    .List<IdName>();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns information about licenses, filtered by server and vendor
        /// </summary> 
        /// <param name="request">Server, vendor and feature filters</param>
        /// <param name="deniedServersIds">IDs of servers, that should not be in results</param>
        /// <returns>List of licenses, matching request options</returns>
        public IList<License> GetLicensesInformation(LicensesInformationRequest request, List<int> deniedServersIds)
        {
            IList<License> result = null;

            // HQL against the mapped License entity, not native SQL.
            StringBuilder sqlBuilder = new StringBuilder("from License l ");
            // Stays true until a clause writes "where", after which later clauses start with
            // "and". Example: only a vendor and denied IDs give "from License l where l.Vendor =
            // :vendorname and NOT(l.ParentServer.ID in (:servers))".
            bool hasConditionBefore = true;

            // Null or whitespace-only fields add no clause; filled ones are bound trimmed below.
            if (request.Server != null && request.Server.Trim() != "")
            {
                sqlBuilder.Append(" where l.ParentServer.Description = :servername ");
                hasConditionBefore = false;
            }
            if (request.Vendor != null && request.Vendor.Trim() != "")
            {
                if (hasConditionBefore)
                {
                    sqlBuilder.Append(" where l.Vendor = :vendorname ");
                    hasConditionBefore = false;
                }
                else
                {
                    sqlBuilder.Append(" and l.Vendor = :vendorname ");
                }
            }
            if (request.Feature != null && request.Feature.Trim() != "")
            {
                if (hasConditionBefore)
                {
                    sqlBuilder.Append(" where l.Name = :feat ");
                    hasConditionBefore = false;
                }
                else
                {
                    sqlBuilder.Append(" and l.Name = :feat ");
                }
            }
            // The exclusion is added only for a non-empty list, so an empty list never produces
            // "in ()".
            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                if (hasConditionBefore)
                {
                    sqlBuilder.Append(" where ");
                }
                else
                {
                    sqlBuilder.Append(" and ");
                }
                sqlBuilder.Append(" NOT(l.ParentServer.ID in (:servers))");
            }


            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                var executableQuery = session.CreateQuery(sqlBuilder.ToString());

                // These tests must stay in step with the ones that built the text, or the named
                // parameters and the query disagree.
                if (request.Server != null && request.Server.Trim() != "")
                {
                    executableQuery.SetString("servername", request.Server.Trim());
                }
                if (request.Vendor != null && request.Vendor.Trim() != "")
                {
                    executableQuery.SetString("vendorname", request.Vendor.Trim());
                }
                if (request.Feature != null && request.Feature.Trim() != "")
                {
                    executableQuery.SetString("feat", request.Feature.Trim());
                }
                if (deniedServersIds != null && deniedServersIds.Count > 0)
                {
                    executableQuery.SetParameterList("servers", deniedServersIds);
                }

                // With no filters at all the query is just "from License l" and returns every
                // license.
                result = executableQuery.List<License>();
            }

            return result;
        }
    }
}
