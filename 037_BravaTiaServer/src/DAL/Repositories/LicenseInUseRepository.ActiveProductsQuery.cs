/*
 * Builds and prepares the native SQL query that lists license sessions that are still open, or
 * counts them, for a CurrentlyConsumedLicensesRequest. BuildActiveProductsRequest writes the SQL
 * text with named placeholders, and UpdateActiveProducts2Query binds values to those placeholders
 * on the ISQLQuery created from that text. The two methods test the same request fields under the
 * same conditions and use the same per-item indexes, so a change to one needs the same change in
 * the other. In row mode, AddScalarByResourcePermission chooses which selected columns are mapped
 * into CurrentlyConsumedLicense, according to a per-column permission map.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NHibernate;
using NHibernate.Type;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;

#endregion

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        /// <summary>
        /// Returns the SQL text. isCountSQL swaps the column list for a single COUNT and drops
        /// ORDER BY, so one builder serves both the page query and its total. Every filter uses a
        /// named parameter except the per-feature license type. All values are bound later by
        /// UpdateActiveProducts2Query.
        /// </summary>
        private string BuildActiveProductsRequest(List<int> deniedServersIds,
          CurrentlyConsumedLicensesRequest request, bool isCountSQL)
        {
            // True when the request names no features and no products. Only then do the top-level
            // server, vendor, additional-key and license-type filters apply, because each
            // requested feature carries its own server, vendor and key conditions.
            bool isNotHasFeatureOrProduct =
                request.Features.IsNullOrEmpty() && request.Products.IsNullOrEmpty();

            StringBuilder sb = new StringBuilder("SELECT ");

            if (isCountSQL)
            {
                sb.Append(" COUNT(jalderen_used_licenses.ID) ");
            }
            else
            {
                // Each alias must match a CurrentlyConsumedLicense property and a scalar
                // registered in UpdateActiveProducts2Query. IsFeatureAccurate is '1' when
                // FEATURE_IS_ACCURATE is '1', or when it is '0' and RESOLVE_STATUS is 1. Any other
                // combination gives '0'.
                sb.Append(@" jalderen_used_licenses.ID as SessionID,
                                jalderen_used_licenses.HANDLE as Handle,
                                jalderen_used_licenses.HOSTNAME as HostName,
                                jalderen_used_licenses.LM_START_TIME_UTC as LmStartTimeUTC,
                                jalderen_used_licenses.START_TIME_UTC as StartTimeUTC,
                                jalderen_used_licenses.LINGER_TIME as LingerTime,
                                jalderen_used_licenses.BORROWED as Borrowed,
                                jalderen_used_licenses.NUM_OF_LICENSES as NumOfLics, 
                                jalderen_license_inventory.NAME as FeatureName,
                                jalderen_used_licenses.HOST_ID AS HostIds,
                                jalderen_used_licenses.CURRENT_IDLE_TIME AS RecentIdleTime,
                                jalderen_used_licenses.IDLE_TIME AS IdleTime,
                                jalderen_license_inventory.VENDOR as Vendor,
                                B.DESCR as ProductName,
                                jalderen_license_servers.DESCRIPTION as ServerName,
                                jalderen_users.USER_NAME as UserName,
                                jalderen_active_agent_users.USER_IDLE_TIME as UserIdleTime,
                                jalderen_active_agent_users.LAST_HEARTBIT as AgentUserLastHearbeatUTC,
                                jalderen_users.FIRST_NAME as FirstName,
                                jalderen_users.LAST_NAME as LastName,
                                jalderen_users.EMAIL as Email,
                                jalderen_users.PHONE_NUMBER as PhoneNumber,
                                jalderen_license_inventory.VERSION as Version,
                                jalderen_license_inventory.LICENSE_TYPE as LicenseType,
                                jalderen_license_inventory.ADDITIONAL_KEY as AdditionalKey,
                                jalderen_license_inventory.QUANTITY as Quantity,
                                jalderen_computers.IP as IP,
                                jalderen_projects.NAME as ProjectName,
                                jalderen_groups.NAME as GroupName,
                                jalderen_used_licenses.PSWD as Password,
                                case when jalderen_used_licenses.FEATURE_IS_ACCURATE = '0' and jalderen_used_licenses.RESOLVE_STATUS = 1 then '1'
								    when jalderen_used_licenses.FEATURE_IS_ACCURATE = '1' then '1'
									else '0' 
								end as IsFeatureAccurate,
                                jalderen_license_inventory.LICENSE_SERVER_ID as LicenseServerId ");
            }

            // Every join is a LEFT JOIN, so a session row survives even when its user, computer,
            // project or group is missing. Derived table B groups the description lookup by ID,
            // FEATURE and FEATURE_VERSION and keeps MAX(DESCRIPTION), giving one description per
            // group. The agent-user join matches on both computer and user.
            sb.Append(@" FROM ((((jalderen_used_licenses LEFT JOIN jalderen_license_inventory ON jalderen_used_licenses.LICENSE_ID = jalderen_license_inventory.ID) 
                           LEFT JOIN (SELECT ID,FEATURE, FEATURE_VERSION, MAX(DESCRIPTION) DESCR FROM jalderen_features_description_lut GROUP BY ID, FEATURE, FEATURE_VERSION) B ON jalderen_license_inventory.FEATURE_LUT_ID = B.ID) 
                           LEFT JOIN jalderen_license_servers ON jalderen_license_inventory.LICENSE_SERVER_ID = jalderen_license_servers.ID)
                           LEFT JOIN jalderen_users ON jalderen_used_licenses.USER_ID = jalderen_users.ID)
                           LEFT JOIN jalderen_computers ON jalderen_used_licenses.HOSTNAME = jalderen_computers.HOSTNAME
                           LEFT JOIN jalderen_active_agent_users ON jalderen_computers.ID = jalderen_active_agent_users.COMPUTER_ID and jalderen_users.ID = jalderen_active_agent_users.USER_ID
                           LEFT JOIN jalderen_projects ON jalderen_used_licenses.PROJECT_ID = jalderen_projects.ID
                           LEFT JOIN jalderen_groups ON jalderen_used_licenses.GROUP_ID = jalderen_groups.ID");

            // Holds the keyword to write before the next condition. It starts as WHERE and becomes
            // AND once the first condition is written. The SHOW_IN_STATISTICS condition is always
            // written first, so every later condition is joined with AND.
            string and = " WHERE";

            sb.Append(and);
            sb.Append(" jalderen_license_inventory.SHOW_IN_STATISTICS = 'T' ");
            and = "AND";

            // Excludes servers the caller may not see. Skipping this block when the list is null
            // or empty matters, because the servers parameter is bound only under the same test.
            if (!deniedServersIds.IsNullOrEmpty())
            {
                sb.Append(and);
                sb.Append(" NOT(jalderen_license_servers.ID IN (:servers))");
                and = "AND";
            }

            // Filters by the server's DESCRIPTION, not its ID. It applies only when no features or
            // products were requested.
            if (isNotHasFeatureOrProduct && !string.IsNullOrWhiteSpace(request.ServerName))
            {
                sb.Append(and);
                sb.Append(" jalderen_license_servers.DESCRIPTION = :server ");
                and = "AND";
            }

            if (isNotHasFeatureOrProduct && !string.IsNullOrWhiteSpace(request.VendorName))
            {
                sb.Append(and);
                sb.Append(" jalderen_license_inventory.VENDOR = :vendor ");
                and = "AND";
            }

            // Each workstation gets its own indexed LIKE placeholder, joined with OR. For example,
            // two workstations produce (HOSTNAME LIKE :workstation0 OR HOSTNAME LIKE
            // :workstation1). The binder replaces "*" with "%" in the values, which gives wildcard
            // matching.
            if (!request.Workstations.IsNullOrEmpty())
            {
                sb.Append(and);

                List<string> hostnamesCondition = new List<string>();

                int hostIndex = 0;
                foreach (var hostname in request.Workstations)
                {
                    hostnamesCondition.Add($"jalderen_computers.HOSTNAME LIKE :workstation{hostIndex}");
                    hostIndex++;
                }

                sb.Append("(" + string.Join(" OR ", hostnamesCondition) + ")");

                and = "AND";
            }

            // Each requested feature becomes one parenthesised group of conditions, and the groups
            // are OR'ed. Inside a group, the name and any given server, vendor, license type or
            // additional key must all match. The optional parts are reset on each pass so that one
            // feature's extras never carry over to the next.
            if (!request.Features.IsNullOrEmpty())
            {
                sb.Append(and);
                List<string> feature = new List<string>(request.Features.Count);
                string licenseTypeCondition = string.Empty;
                string credentialCondition = string.Empty;
                string addServerCondition = string.Empty;
                string addVendorCondition = string.Empty;

                for (int i = 0; i < request.Features.Count; i++)
                {
                    licenseTypeCondition = String.Empty;
                    credentialCondition = string.Empty;
                    addServerCondition = string.Empty;
                    addVendorCondition = string.Empty;

                    if (!string.IsNullOrWhiteSpace(request.Features[i].Server))
                    {
                        // Placeholder names carry the feature index. For example, feature 2 uses
                        // :feature_server2, so the binder must use the same index for the same
                        // feature.
                        addServerCondition = string.Format(" AND jalderen_license_servers.DESCRIPTION = :feature_server{0}", i);
                    }

                    if (!string.IsNullOrWhiteSpace(request.Features[i].Vendor))
                    {
                        addVendorCondition = string.Format(" AND jalderen_license_inventory.VENDOR = :feature_vendor{0}", i);
                    }

                    if (request.Features[i].LicenseType != null)
                    {
                        // The license type is written into the SQL as a quoted literal from
                        // ToString(), so the binder sets no parameter for it.
                        licenseTypeCondition = string.Format(" AND jalderen_license_inventory.LICENSE_TYPE = '{0}'",
                                                             request.Features[i].LicenseType.ToString());
                    }

                    if (!string.IsNullOrWhiteSpace(request.Features[i].AdditionalKey))
                    {
                        credentialCondition = string.Format(" AND jalderen_license_inventory.ADDITIONAL_KEY = :feature_key{0}", i);
                    }

                    // "AllVersions" is a sentinel meaning any version: only the name is compared,
                    // and no feature_version parameter is emitted or bound.
                    if (request.Features[i].Version == "AllVersions")
                    {
                        feature.Add(
                            string.Format(
                                "(jalderen_license_inventory.NAME = :feature_name{0}{1}{2}{3}{4})",
                                i,
                                licenseTypeCondition, credentialCondition, addServerCondition, addVendorCondition));
                    }
                    else if (!string.IsNullOrWhiteSpace(request.Features[i].Version))
                    {
                        feature.Add(
                            string.Format(
                                "(jalderen_license_inventory.NAME = :feature_name{0} AND jalderen_license_inventory.VERSION = :feature_version{1}{2}{3}{4}{5})",
                                i, i,
                                licenseTypeCondition, credentialCondition, addServerCondition, addVendorCondition));
                    }
                    else
                    {
                        // A blank or missing version matches only inventory rows whose VERSION is
                        // NULL or empty. It does not match all versions. Format index {1} is not
                        // used here, so the optional parts still start at {2}.
                        feature.Add(
                            string.Format(
                                "(jalderen_license_inventory.NAME = :feature_name{0} AND (jalderen_license_inventory.VERSION IS NULL OR jalderen_license_inventory.VERSION = ''){2}{3}{4}{5})",
                                i, i,
                                licenseTypeCondition, credentialCondition, addServerCondition, addVendorCondition));
                    }
                }

                sb.Append(string.Format(" ({0}) ", string.Join(" OR ", feature)));

                and = "AND";
            }

            // Products match the description from lookup table B. A product with a blank version
            // matches on name alone; otherwise the name and FEATURE_VERSION must both match. The
            // products are OR'ed as one parenthesised group.
            if (!request.Products.IsNullOrEmpty())
            {
                sb.Append(and);

                List<string> product = new List<string>(request.Products.Count);

                for (int i = 0; i < request.Products.Count; i++)
                {
                    if (request.Products[i].Version == null ||
                      request.Products[i].Version.Trim().Length == 0)
                    {
                        product.Add(
                          string.Format("B.DESCR = :product_name{0}",
                                        i));
                    }
                    else
                    {
                        product.Add(
                          string.Format("(B.DESCR = :product_name{0} AND B.FEATURE_VERSION = :product_version{1})",
                                        i, i));
                    }
                }

                sb.Append(string.Format("({0})", string.Join(" OR ", product)));

                and = "AND";
            }

            // Each additional key becomes an indexed LIKE condition, and the conditions are OR'ed.
            // The binder wraps each value in "%" so that it matches as a substring.
            if (isNotHasFeatureOrProduct && !request.AdditionalKey.IsNullOrEmpty())
            {
                List<string> additionalKeys = new List<string>();

                int keyIndex = 0;
                foreach (var ak in request.AdditionalKey)
                {
                    additionalKeys.Add(string.Format("jalderen_license_inventory.ADDITIONAL_KEY like :additional_key{0}", keyIndex));
                    keyIndex++;
                }

                sb.Append(and);
                sb.Append(string.Format(" ({0}) ", string.Join(" OR ", additionalKeys.ToArray())));
                and = "AND";
            }

            // Always added. It keeps only sessions with neither an end-time candidate nor an end
            // time, on license servers whose ENABLED flag is '1'. Because of the WHERE clause,
            // rows whose joined inventory or server is missing are dropped as well.
            sb.Append(and);
            sb.Append(
                " jalderen_used_licenses.END_TIME_CANDIDATE IS NULL AND jalderen_used_licenses.END_TIME_UTC IS NULL AND jalderen_license_servers.ENABLED = '1' ");

            // The license types are bound as a list of their string forms. As with the other
            // top-level filters, this applies only when no features or products were requested.
            if (isNotHasFeatureOrProduct && !request.LicenseTypes.IsNullOrEmpty())
            {
                sb.Append(and);
                sb.Append(" LICENSE_TYPE in (:license_types) ");
            }
            if (!request.UserIDs.IsNullOrEmpty())
            {
                sb.Append(and);
                sb.Append(" jalderen_users.ID IN (:userslist) ");
            }
            if (!request.GroupIDS.IsNullOrEmpty())
            {
                sb.Append(and);
                sb.Append(" jalderen_used_licenses.GROUP_ID IN (:groupids) ");
            }

            // Sorting applies only to the row query, because a COUNT has nothing to order.
            if (!isCountSQL)
            {
                var pagingData = request.BaseInfo.PagingData;

                //sorting
                if (pagingData != null && pagingData.Sort != null && pagingData.Sort.Count > 0)
                {
                    sb.Append(" ORDER BY ");

                    bool First = true;
                    // Each sort key is mapped to a column or alias, and the keys are written as a
                    // comma-separated ORDER BY list. The direction is appended after each key.
                    foreach (string tSort in pagingData.Sort)
                    {
                        string sortingString = AnalyzeSortGetActiveProductsPerPage(tSort.Trim());
                        if (First)
                        {
                            sb.Append(sortingString.Trim());
                            First = false;
                        }
                        else
                        {
                            sb.Append(", " + sortingString.Trim());
                        }

                        // "duration" maps to the start time with the direction reversed. Ascending
                        // duration means the longest-running sessions come first, so "asc" becomes
                        // " desc " on LM_START_TIME_UTC. When Direction is blank, no direction is
                        // written and the database default applies.
                        if (pagingData.Direction.Trim() != "" && sortingString != null && sortingString.Trim() != "")
                        {
                            if (pagingData.Direction.Trim().ToLower() == "asc")
                            {
                                sb.Append((tSort.Trim() != "duration") ? " asc " : " desc ");
                            }
                            else
                            {
                                sb.Append((tSort.Trim() != "duration") ? " desc " : " asc ");
                            }
                        }
                    }
                }
            }
            // Maps each table name used in the text above to its Tables constant. The names in the
            // SQL act as placeholders for the real table names.
            NameValue formatValues = new NameValue()
            {
                {"jalderen_used_licenses", Tables.JALDEREN_USED_LICENSES_HS},
                {"jalderen_license_inventory", Tables.JALDEREN_LICENSE_INVENTORY},
                {"jalderen_license_servers", Tables.JALDEREN_LICENSE_SERVERS},
                {"jalderen_users", Tables.JALDEREN_USERS},
                {"jalderen_computers", Tables.JALDEREN_COMPUTERS},
                {"jalderen_active_agent_users", Tables.JALDEREN_ACTIVE_AGENT_USERS},
                {"jalderen_projects", Tables.JALDEREN_PROJECTS},
                {"jalderen_groups", Tables.JALDEREN_GROUPS},
                {"jalderen_features_description_lut", Tables.JALDEREN_FEATURES_DESCRIPTION_LUT},
            };
            // The replacement is applied after the whole text is built, so the joins, the WHERE
            // clause and the ORDER BY are all rewritten.
            return sb.Replace(formatValues).ToString();
        }
        /// <summary>
        /// Turns a client sort key into the SQL expression to order by. The key is trimmed and
        /// lowercased, so matching ignores case and outer spaces. Unknown keys fall back to
        /// LM_START_TIME_UTC. The result is therefore never empty.
        /// </summary>
        private string AnalyzeSortGetActiveProductsPerPage(string sort)
        {
            string sortString = "";
            switch (sort.Trim().ToLower())
            {
                case "username":
                    sortString = "jalderen_users.USER_NAME";
                    break;
                case "server":
                    sortString = "jalderen_license_servers.DESCRIPTION";
                    break;
                case "total_licenses":
                    sortString = "jalderen_license_inventory.QUANTITY";
                    break;
                case "license_no":
                    sortString = "jalderen_used_licenses.NUM_OF_LICENSES";
                    break;
                case "vendor":
                    sortString = "jalderen_license_inventory.VENDOR";
                    break;
                case "feature":
                    sortString = "jalderen_license_inventory.NAME";
                    break;
                case "product_name":
                    sortString = "B.DESCR";
                    break;
                // Several keys return a select-list alias (Version, UserIdleTime, ProjectName,
                // GroupName, HostIds, Password) instead of a column. These work only because ORDER
                // BY is added to the row query alone, where those aliases exist.
                case "version":
                    sortString = "Version";
                    break;
                case "workstation":
                    sortString = "jalderen_used_licenses.HOSTNAME";
                    break;
                case "ip":
                    sortString = "jalderen_computers.IP";
                    break;
                case "starttime":
                    sortString = "jalderen_used_licenses.LM_START_TIME_UTC";
                    break;
                // Uses the same column as starttime. The reversed direction that turns this into a
                // duration order is added by the caller.
                case "duration":
                    sortString = "jalderen_used_licenses.LM_START_TIME_UTC";
                    break;
                case "handle":
                    sortString = "jalderen_used_licenses.HANDLE";
                    break;
                case "borrowed":
                    sortString = "jalderen_used_licenses.BORROWED";
                    break;
                case "linger_time":
                    sortString = "jalderen_used_licenses.LINGER_TIME";
                    break;
                // Both linger keys sort by LINGER_TIME.
                case "linger_due":
                    sortString = "jalderen_used_licenses.LINGER_TIME";
                    break;
                case "firstname":
                    sortString = "jalderen_users.FIRST_NAME";
                    break;
                case "lastname":
                    sortString = "jalderen_users.LAST_NAME";
                    break;
                case "phone":
                    sortString = "jalderen_users.PHONE_NUMBER";
                    break;
                case "email":
                    sortString = "jalderen_users.EMAIL";
                    break;
                case "user_idle":
                case "workstation_idle_time":
                    sortString = "UserIdleTime";
                    break;
                case "recent_idle_time":
                    sortString = "jalderen_used_licenses.CURRENT_IDLE_TIME";
                    break;
                case "idle_times":
                    sortString = "jalderen_used_licenses.IDLE_TIME";
                    break;
                case "project":
                    sortString = "ProjectName";
                    break;
                case "group":
                    sortString = "GroupName";
                    break;
                case "license_type":
                    sortString = "jalderen_license_inventory.LICENSE_TYPE";
                    break;
                case "additional_key":
                    sortString = "jalderen_license_inventory.ADDITIONAL_KEY";
                    break;
                case "host_ids":
                    sortString = "HostIds";
                    break;
                case "password":
                    sortString = "Password";
                    break;
                default:
                    sortString = "jalderen_used_licenses.LM_START_TIME_UTC";
                    break;
            }

            return sortString;
        }

        /// <summary>
        /// Call this on the query created from BuildActiveProductsRequest's text, passing the same
        /// deniedServersIds, request and isCountSQL. Each parameter set here must have a matching
        /// placeholder in that text, and each placeholder there must get a value here. In count
        /// mode it registers no scalars, paging or transformer, but it still binds every filter
        /// value, because the WHERE clause is the same.
        /// </summary>
        private void UpdateActiveProducts2Query(ISQLQuery query, List<int> deniedServersIds,
          CurrentlyConsumedLicensesRequest request, bool isCountSQL, Dictionary<string, string> columnsPermissions = null)
        {
            // Must match the builder's flag exactly, since it decides whether the top-level
            // server, vendor, license-type and additional-key parameters exist in the SQL.
            bool isNotHasFeatureOrProduct =
                request.Features.IsNullOrEmpty() && request.Products.IsNullOrEmpty();

            if (!isCountSQL)
            {

                // Each aliased column is registered only if the permission map allows it. A column
                // left out is not mapped, so that CurrentlyConsumedLicense property keeps its
                // default. StartTimeUTC and LmStartTimeUTC share the "start_time" permission, and
                // IdleTime shares "recent_idle_time" with RecentIdleTime.
                AddScalarByResourcePermission(query, columnsPermissions, "HostName", NHibernateUtil.String, "workstation");
                AddScalarByResourcePermission(query, columnsPermissions, "UserName", NHibernateUtil.String, "username");
                AddScalarByResourcePermission(query, columnsPermissions, "FirstName", NHibernateUtil.String, "first_name");
                AddScalarByResourcePermission(query, columnsPermissions, "LastName", NHibernateUtil.String, "last_name");
                AddScalarByResourcePermission(query, columnsPermissions, "HostIds", NHibernateUtil.String, "host_ids");
                AddScalarByResourcePermission(query, columnsPermissions, "PhoneNumber", NHibernateUtil.String, "phone_number");
                AddScalarByResourcePermission(query, columnsPermissions, "Email", NHibernateUtil.String, "email");
                AddScalarByResourcePermission(query, columnsPermissions, "StartTimeUTC", NHibernateUtil.DateTime, "start_time");
                AddScalarByResourcePermission(query, columnsPermissions, "LmStartTimeUTC", NHibernateUtil.DateTime, "start_time");
                AddScalarByResourcePermission(query, columnsPermissions, "IP", NHibernateUtil.String, "ip");
                AddScalarByResourcePermission(query, columnsPermissions, "Borrowed", NHibernateUtil.Int32, "borrowed");
                AddScalarByResourcePermission(query, columnsPermissions, "LingerTime", NHibernateUtil.Int32, "linger_time");
                AddScalarByResourcePermission(query, columnsPermissions, "RecentIdleTime", NHibernateUtil.String, "recent_idle_time");
                AddScalarByResourcePermission(query, columnsPermissions, "UserIdleTime", NHibernateUtil.String, "workstation_idle_time");
                AddScalarByResourcePermission(query, columnsPermissions, "Password", NHibernateUtil.String, "password");
                AddScalarByResourcePermission(query, columnsPermissions, "GroupName", NHibernateUtil.String, "group");
                AddScalarByResourcePermission(query, columnsPermissions, "ProjectName", NHibernateUtil.String, "project");
                AddScalarByResourcePermission(query, columnsPermissions, "FeatureName", NHibernateUtil.String, "product");
                AddScalarByResourcePermission(query, columnsPermissions, "ServerName", NHibernateUtil.String, "server_name");
                AddScalarByResourcePermission(query, columnsPermissions, "Vendor", NHibernateUtil.String, "vendor");
                AddScalarByResourcePermission(query, columnsPermissions, "ProductName", NHibernateUtil.String, "product_name");
                AddScalarByResourcePermission(query, columnsPermissions, "Version", NHibernateUtil.String, "version");
                AddScalarByResourcePermission(query, columnsPermissions, "AdditionalKey", NHibernateUtil.String, "additional_key");
                AddScalarByResourcePermission(query, columnsPermissions, "LicenseType", NHibernateUtil.String, "license_type");
                AddScalarByResourcePermission(query, columnsPermissions, "Handle", NHibernateUtil.Int32, "handle");
                AddScalarByResourcePermission(query, columnsPermissions, "Quantity", NHibernateUtil.Int32, "quantity");
                AddScalarByResourcePermission(query, columnsPermissions, "NumOfLics", NHibernateUtil.Int32, "no_of_lics");
                AddScalarByResourcePermission(query, columnsPermissions, "IdleTime", NHibernateUtil.String, "recent_idle_time");

                // These four scalars are registered whatever the permissions say.
                query.AddScalar("SessionID", NHibernateUtil.Int32);
                query.AddScalar("LicenseServerId", NHibernateUtil.Int32);
                query.AddScalar("IsFeatureAccurate", NHibernateUtil.Character);
                query.AddScalar("AgentUserLastHearbeatUTC", NHibernateUtil.DateTime);

                // Paging applies only when PagingData exists and neither StartRecord nor
                // NumOfRecord is -1. For example, StartRecord 20 with NumOfRecord 10 skips 20 rows
                // and returns at most 10.
                if (request.BaseInfo.PagingData != null && request.BaseInfo.PagingData.StartRecord != -1 && request.BaseInfo.PagingData.NumOfRecord != -1)
                {
                    query.SetFirstResult(request.BaseInfo.PagingData.StartRecord).SetMaxResults(request.BaseInfo.PagingData.NumOfRecord);
                }

                // Copies each row's registered scalars, by alias, into CurrentlyConsumedLicense
                // properties, so the aliases must match the property names.
                query.SetResultTransformer(
                    new NHibernate.Transform.AliasToBeanResultTransformer(
                    typeof(CurrentlyConsumedLicense)));
            }

            if (!deniedServersIds.IsNullOrEmpty())
            {
                query.SetParameterList("servers", deniedServersIds);
            }

            // ServerName, VendorName and LicenseTypes are bound under the same conditions the
            // builder used to emit :server, :vendor and :license_types.
            if (isNotHasFeatureOrProduct && !string.IsNullOrWhiteSpace(request.ServerName))
            {
                query.SetString("server", request.ServerName);
            }

            if (isNotHasFeatureOrProduct && !string.IsNullOrWhiteSpace(request.VendorName))
            {
                query.SetString("vendor", request.VendorName);
            }

            if (isNotHasFeatureOrProduct && !request.LicenseTypes.IsNullOrEmpty())
            {
                // License types are bound as strings from ToString(), in the same form the builder
                // uses for the per-feature license type literal.
                query.SetParameterList("license_types", request.LicenseTypes.Select(c => c.ToString()).ToArray());
            }

            if (!request.UserIDs.IsNullOrEmpty())
            {
                query.SetParameterList("userslist", request.UserIDs);
            }

            if (!request.GroupIDS.IsNullOrEmpty())
            {
                query.SetParameterList("groupids", request.GroupIDS);
            }

            if (!request.Workstations.IsNullOrEmpty())
            {
                int hostIndex = 0;
                // Indexes follow the enumeration order of Workstations, as in the builder. "*"
                // becomes the SQL "%" wildcard, so "lab*" is bound as "lab%".
                foreach (var hostname in request.Workstations)
                {
                    query.SetString("workstation" + hostIndex, hostname.Replace("*", "%"));
                    hostIndex++;
                }
            }

            if (!request.Features.IsNullOrEmpty())
            {
                for (int i = 0; i < request.Features.Count; i++)
                {
                    // feature_name is bound for every feature, because every branch in the builder
                    // emits it. A null name is bound as an empty string.
                    query.SetString("feature_name" + i, request.Features[i].Feature ?? string.Empty);

                    if (!string.IsNullOrWhiteSpace(request.Features[i].Server))
                    {
                        query.SetString("feature_server" + i, request.Features[i].Server);
                    }

                    if (!string.IsNullOrWhiteSpace(request.Features[i].Vendor))
                    {
                        query.SetString("feature_vendor" + i, request.Features[i].Vendor);
                    }

                    if (!string.IsNullOrWhiteSpace(request.Features[i].AdditionalKey))
                    {
                        query.SetString("feature_key" + i, request.Features[i].AdditionalKey);
                    }

                    // Mirrors the builder: a version parameter exists only when Version is neither
                    // "AllVersions" nor blank.
                    if (request.Features[i].Version != "AllVersions" && !string.IsNullOrWhiteSpace(request.Features[i].Version))
                    {
                        query.SetString("feature_version" + i, request.Features[i].Version);
                    }
                }
            }

            if (!request.Products.IsNullOrEmpty())
            {
                for (int i = 0; i < request.Products.Count; i++)
                {
                    // A null product name is bound as an empty string. The version is bound only
                    // when it is not blank after trimming, which is the same test the builder uses
                    // to decide whether :product_versionN exists.
                    query.SetString("product_name" + i, request.Products[i].Feature ?? string.Empty);

                    if (!(request.Products[i].Version == null ||
                      request.Products[i].Version.Trim().Length == 0))
                    {
                        query.SetString("product_version" + i, request.Products[i].Version);
                    }
                }
            }

            if (isNotHasFeatureOrProduct && !request.AdditionalKey.IsNullOrEmpty())
            {
                int keyIndex = 0;
                foreach (var ak in request.AdditionalKey)
                {
                    // Each key is wrapped in "%" for a substring LIKE match. For example, "ABC" is
                    // bound as "%ABC%", with the index following the builder's enumeration order.
                    query.SetString("additional_key" + keyIndex, "%" + ak + "%");
                    keyIndex++;
                }
            }
        }

        /// <summary>
        /// Registers the column as a typed scalar under two conditions: when no permission map was
        /// given, or when the map holds exactly "Allow" for resourceName. A missing key or any
        /// other value leaves the column unmapped.
        /// </summary>
        private void AddScalarByResourcePermission(ISQLQuery query, Dictionary<string, string> columnsPermissions, string columnName, IType columnType, string resourceName)
        {
            if (columnsPermissions is null || (columnsPermissions.TryGetValue(resourceName, out string columnAction) && columnAction == "Allow"))
            {
                query.AddScalar(columnName, columnType);
            }
        }
    }
}
