/*
 * Builds per-column permission maps for two report panels, license activity and currently consumed
 * licenses. A lazily created single instance holds two fixed tables. Each table maps a resource
 * key to a pair of column names. Each Get method walks one table and picks one name of the pair
 * per column. It labels the column either "Allow" or whatever ResourceManager.ResourcePermitted
 * reports for that user and key. With ACL off every column is "Allow" and no database session is
 * opened. Errors are logged, and the map gathered so far is returned instead of an exception.
 */
using log4net;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using System;
using System.Collections.Generic;

namespace BravaTia.Server.Logic
{
    /// <summary>
    /// Callers reach the tables only through Instance; the constructor is private.
    /// </summary>
    public class PermissionsHelper
    {
        #region Private Members

        private static readonly ILog _logger = LogManager.GetLogger(typeof(PermissionsHelper));
        /// <summary>
        /// Created on the first read of Instance and reused afterwards.
        /// </summary>
        private static PermissionsHelper _instance;

        /// <summary>
        /// Key is the resource key passed to ResourcePermitted. Item1 is the column name used when
        /// useUIColumnNames is true and Item2 the one used otherwise. For example, the workstation
        /// key gives "host_name" or "hostname".
        /// </summary>
        private Dictionary<string, Tuple<string, string>> _licenseActivityColumnsMapping = null;
        /// <summary>
        /// Same shape as the license activity table, for the currently consumed licenses panel;
        /// filled once in the constructor and only read afterwards.
        /// </summary>
        private Dictionary<string, Tuple<string, string>> _activeProductsColumnsMapping = null;

        #endregion

        #region CTOR

        /// <summary>
        /// Fills both tables once. If building them threw, the error is only logged and the fields
        /// stay null. Each Get method would then fail on its first table access, log the failure
        /// and return an empty map.
        /// </summary>
        private PermissionsHelper()
        {
            try
            {
                // Within each table the Item1 names must stay unique among themselves, and so must
                // the Item2 names. The output map uses Add, so a repeated name would throw
                // mid-loop and the catch would return a partial map. Pairs can differ, e.g.
                // feature gives "feature" or "name".
                _licenseActivityColumnsMapping = new Dictionary<string, Tuple<string, string>>()
                {
                    { 
                        "license_activity_column_username", 
                        Tuple.Create("user_name", "user_name")
                    },                    
                    { 
                        "license_activity_column_email", 
                        Tuple.Create("email", "email")
                    },
                    { 
                        "license_activity_column_workstation", 
                        Tuple.Create("host_name", "hostname")
                    },
                    { 
                        "license_activity_column_start_time", 
                        Tuple.Create("start_time", "start_time")
                    },                    
                    { 
                        "license_activity_column_end_time", 
                        Tuple.Create("end_time", "end_time")
                    },
                    { 
                        "license_activity_column_vendor", 
                        Tuple.Create("vendor", "vendor")
                    },
                    { 
                        "license_activity_column_server", 
                        Tuple.Create("server", "server")
                    },
                    { 
                        "license_activity_column_feature", 
                        Tuple.Create("feature", "name") 
                    },
                    {
                        "license_activity_column_version",
                        Tuple.Create("version", "version")
                    },
                    { 
                        "license_activity_column_product", 
                        Tuple.Create("product", "product_name") 
                    },                    
                    { 
                        "license_activity_column_usage_time",
                        Tuple.Create("usage_time", "usagetime") 
                    },
                    { 
                        "license_activity_column_project", 
                        Tuple.Create("project", "projectname") 
                    },
                    { 
                        "license_activity_column_group", 
                        Tuple.Create("group", "groupname") 
                    },
                    { 
                        "license_activity_column_ip", 
                        Tuple.Create("ip", "ip") 
                    },
                    { 
                        "license_activity_column_first_name", 
                        Tuple.Create("first_name", "first_name") 
                    },
                    { 
                        "license_activity_column_last_name", 
                        Tuple.Create("last_name", "last_name") 
                    },
                    { 
                        "license_activity_column_host_ids", 
                        Tuple.Create("host_ids", "host_ids") 
                    }
                };

                // Several pairs differ between the two names. Feature gives "feature" or
                // "product", consumed tokens gives "license_no" or "no_of_lics", and total
                // licenses gives "total_licenses" or "quantity". The uniqueness rule for each name
                // set applies here too.
                _activeProductsColumnsMapping = new Dictionary<string, Tuple<string, string>>()
                {
                    { 
                        "currently_consumed_licenses_column_host_id", 
                        Tuple.Create("host_ids", "host_ids")
                    },
                    { 
                        "currently_consumed_licenses_column_username", 
                        Tuple.Create("username", "username")
                    },
                    { 
                        "currently_consumed_licenses_column_first_name", 
                        Tuple.Create("firstname", "first_name")
                    },
                    { 
                        "currently_consumed_licenses_column_last_name", 
                        Tuple.Create("lastname", "last_name")
                    },
                    { 
                        "currently_consumed_licenses_column_phone_number", 
                        Tuple.Create("phone", "phone_number")
                    },
                    { 
                        "currently_consumed_licenses_column_email", 
                        Tuple.Create("email", "email")
                    },
                    { 
                        "currently_consumed_licenses_column_vendor", 
                        Tuple.Create("vendor", "vendor")
                    },
                    { 
                        "currently_consumed_licenses_column_feature", 
                        Tuple.Create("feature", "product") 
                    },
                    { 
                        "currently_consumed_licenses_column_product_name", 
                        Tuple.Create("product_name", "product_name")
                    },
                    { 
                        "currently_consumed_licenses_column_version", 
                        Tuple.Create("version", "version") 
                    },
                    { 
                        "currently_consumed_licenses_column_additional_key", 
                        Tuple.Create("additional_key", "additional_key") 
                    },
                    { 
                        "currently_consumed_licenses_column_workstation", 
                        Tuple.Create("workstation", "workstation") 
                    },
                    { 
                       "currently_consumed_licenses_column_ip",
                        Tuple.Create("ip", "ip")
                    },
                    {
                        "currently_consumed_licenses_column_start_time",
                        Tuple.Create("starttime", "start_time")
                    },                         
                    { 
                        "currently_consumed_licenses_column_duration", 
                        Tuple.Create("duration", "duration") 
                    },
                    { 
                        "currently_consumed_licenses_column_handle", 
                        Tuple.Create("handle", "handle") 
                    },
                    { 
                        "currently_consumed_licenses_column_server", 
                        Tuple.Create("server", "server_name") 
                    },
                    { 
                        "currently_consumed_licenses_column_consumed_tokens", 
                        Tuple.Create("license_no", "no_of_lics") 
                    },
                    { 
                        "currently_consumed_licenses_column_total_licenses", 
                        Tuple.Create("total_licenses", "quantity") 
                    },
                    { 
                        "currently_consumed_licenses_column_borrowed", 
                        Tuple.Create("borrowed", "borrowed") 
                    },
                    { 
                        "currently_consumed_licenses_column_linger_time", 
                        Tuple.Create("linger_time", "linger_time") 
                    },
                    { 
                        "currently_consumed_licenses_column_linger_due", 
                        Tuple.Create("linger_due", "linger_due") 
                    },
                    { 
                        "currently_consumed_licenses_column_recent_application_idle_period",
                        Tuple.Create("recent_idle_time", "recent_idle_time") 
                    },
                    { 
                        "currently_consumed_licenses_column_workstation_idle_time",
                        Tuple.Create("workstation_idle_time", "workstation_idle_time") 
                    },
                    { 
                        "currently_consumed_licenses_column_idle_times", 
                        Tuple.Create("idle_times", "idle_times") 
                    },
                    { 
                        "currently_consumed_licenses_column_remove_license",
                        Tuple.Create("remove_license", "remove_lic_enabled") 
                    },
                    { 
                        "currently_consumed_licenses_column_close_application",
                        Tuple.Create("close_application", "close_app_enabled")
                    },
                    { 
                        "currently_consumed_licenses_column_project", 
                        Tuple.Create("project", "project")
                    },
                    { 
                        "currently_consumed_licenses_column_password", 
                        Tuple.Create("password", "password")
                    },
                    { 
                        "currently_consumed_licenses_column_group", 
                        Tuple.Create("group", "group") 
                    },
                    { 
                        "currently_consumed_licenses_column_license_type", 
                        Tuple.Create("license_type", "license_type") 
                    }
                };
            }
            catch (Exception ex)
            {
                // The message names PermissionsManager, but it is logged from this class's logger.
                _logger.Error("Failed to initialize PermissionsManager", ex);
            }
        }
        #endregion

        #region Instance

        /// <summary>
        /// Lazy accessor: the first call builds the instance and the tables, and later calls return
        /// the same object.
        /// </summary>
        public static PermissionsHelper Instance
        {
            get
            {
                // Construction happens on first use, not at type load, so constructor errors show
                // up only on the first access.
                if (_instance == null)
                    _instance = new PermissionsHelper();

                return _instance;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns a map from column name to a permission string; which name is used depends on
        /// useUIColumnNames. On a failure before the loop it returns an empty map. On a failure
        /// during the loop it returns the entries added before the exception.
        /// </summary>
        public Dictionary<string, string> GetLicenseActivityPanelPermissions(bool useACL, int userID, bool useUIColumnNames = false)
        {
            Dictionary<string, string> columnsPermissionMapping = new Dictionary<string, string>();

            try
            {

                // Holds the name chosen for the current column; reassigned on every iteration.
                string colName = "";

                if (useACL)
                {
                    // The session and its transaction are opened only on the ACL path and shared
                    // by every ResourcePermitted call in the loop below.
                    using (var session = SessionProducer.Instance.OpenSession())
                    {
                        using (session.BeginTransaction())
                        {
                            foreach (string colKey in _licenseActivityColumnsMapping.Keys)
                            {
                                // The same key always yields the same name in a call, so the
                                // output keys match either the UI names or the other names, never
                                // a mix.
                                colName = useUIColumnNames ? _licenseActivityColumnsMapping[colKey].Item1 : _licenseActivityColumnsMapping[colKey].Item2;
                                // Only the listed keys are checked per user; every other column of
                                // this table is reported as allowed without a query.
                                switch (colKey)
                                {
                                    case "license_activity_column_username":
                                    case "license_activity_column_workstation":
                                    case "license_activity_column_first_name":
                                    case "license_activity_column_last_name":
                                    case "license_activity_column_ip":
                                    case "license_activity_column_host_ids":
                                    case "license_activity_column_email":
                                        // Asks per user and per resource key, using the open
                                        // session; the result's ToString value is what the caller
                                        // receives.
                                        var permission = ResourceManager.ResourcePermitted(colKey, userID, session);
                                        columnsPermissionMapping.Add(colName, permission.ToString());
                                        break;
                                    default:
                                        // Uses the enum name so unchecked columns read the same as
                                        // an allowed checked column.
                                        columnsPermissionMapping.Add(colName, ACLPermissionType.Allow.ToString());
                                        break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // ACL off: same column set and naming rule, all allowed, no database access.
                    foreach (string colKey in _licenseActivityColumnsMapping.Keys)
                    {
                        colName = useUIColumnNames ? _licenseActivityColumnsMapping[colKey].Item1 : _licenseActivityColumnsMapping[colKey].Item2;
                        columnsPermissionMapping.Add(colName, ACLPermissionType.Allow.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Swallows the failure so the caller still gets a map, possibly empty or partial,
                // and must treat missing columns accordingly.
                _logger.Error("Failed to get license activity panel permission", ex);
            }

            return columnsPermissionMapping;
        }


        /// <summary>
        /// Same contract as GetLicenseActivityPanelPermissions, over the currently consumed
        /// licenses table. Failures before or during the loop give an empty or partial map in the
        /// same way.
        /// </summary>
        public Dictionary<string, string> GetActiveProductsPanelPermissions(bool useACL, int userID, bool useUIColumnNames = false)
        {
            Dictionary<string, string> columnsPermissionMapping = new Dictionary<string, string>();

            try
            {

                string colName = "";

                if (useACL)
                {
                    // One session and transaction serve all permission lookups for this panel.
                    using (var session = SessionProducer.Instance.OpenSession())
                    {
                        using (session.BeginTransaction())
                        {
                            foreach (string colKey in _activeProductsColumnsMapping.Keys)
                            {
                                // Picks Item1 or Item2 as in the other panel; e.g. the server key
                                // gives "server" or "server_name".
                                colName = useUIColumnNames ? _activeProductsColumnsMapping[colKey].Item1 : _activeProductsColumnsMapping[colKey].Item2;
                                // Almost all keys of this table are checked per user; any table
                                // key not listed here falls to default and is reported as allowed.
                                switch (colKey)
                                {
                                    case "currently_consumed_licenses_column_host_id":
                                    case "currently_consumed_licenses_column_username":
                                    case "currently_consumed_licenses_column_first_name":
                                    case "currently_consumed_licenses_column_last_name":
                                    case "currently_consumed_licenses_column_workstation":
                                    case "currently_consumed_licenses_column_phone_number":
                                    case "currently_consumed_licenses_column_email":
                                    case "currently_consumed_licenses_column_start_time":
                                    case "currently_consumed_licenses_column_ip":
                                    case "currently_consumed_licenses_column_duration":
                                    case "currently_consumed_licenses_column_borrowed":
                                    case "currently_consumed_licenses_column_linger_time":
                                    case "currently_consumed_licenses_column_linger_due":
                                    case "currently_consumed_licenses_column_recent_application_idle_period":
                                    case "currently_consumed_licenses_column_workstation_idle_time":
                                    case "currently_consumed_licenses_column_idle_times":
                                    case "currently_consumed_licenses_column_remove_license":
                                    case "currently_consumed_licenses_column_close_application":
                                    case "currently_consumed_licenses_column_group":
                                    case "currently_consumed_licenses_column_project":
                                    case "currently_consumed_licenses_column_vendor":
                                    case "currently_consumed_licenses_column_server":
                                    case "currently_consumed_licenses_column_feature":
                                    case "currently_consumed_licenses_column_product_name":
                                    case "currently_consumed_licenses_column_version":
                                    case "currently_consumed_licenses_column_additional_key":
                                    case "currently_consumed_licenses_column_license_type":
                                    case "currently_consumed_licenses_column_handle":
                                    case "currently_consumed_licenses_column_total_licenses":
                                    case "currently_consumed_licenses_column_consumed_tokens":
                                        // The key passed is the table key, not the chosen column
                                        // name, so renaming an output name does not change which
                                        // permission is read.
                                        var permission = ResourceManager.ResourcePermitted(colKey, userID, session);
                                        columnsPermissionMapping.Add(colName, permission.ToString());
                                        break;
                                    default:
                                        // Columns not checked above are reported with the same
                                        // "Allow" string as the ACL-off path.
                                        columnsPermissionMapping.Add(colName, ACLPermissionType.Allow.ToString());
                                        break;
                                }

                            }
                        }
                    }
                }
                else
                {
                    // ACL off: every column of the table is allowed and no session is opened.
                    foreach (string colKey in _activeProductsColumnsMapping.Keys)
                    {
                        colName = useUIColumnNames ? _activeProductsColumnsMapping[colKey].Item1 : _activeProductsColumnsMapping[colKey].Item2;
                        columnsPermissionMapping.Add(colName, ACLPermissionType.Allow.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                // Logged and swallowed; the entries gathered before the failure are still
                // returned.
                _logger.Error("Failed to get Active Products Panel Permissions", ex);
            }

            return columnsPermissionMapping;
        }

        #endregion
    }
}
