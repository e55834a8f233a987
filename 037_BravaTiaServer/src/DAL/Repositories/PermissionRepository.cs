/*
 * Reads permission definitions and the permission values stored for features, entities and IP
 * entries in one customer's database. It also builds the SQL text used to read, insert, update and
 * delete those values. Most readers open their own NHibernate session through SessionProducer with
 * CustomerName and first load the matching Permission definitions. They pass these to a
 * Build...Query method that emits one SELECT per permission table joined with UNION, then run that
 * text as a native SQL query. AliasToBeanResultTransformer maps the column aliases onto result
 * objects, and a failed query is logged and yields null. The insert, update and delete builders
 * only return text with named parameters that the caller must bind and execute.
 */
using System;
using System.Reflection;
using log4net;
using BravaTia.Server.DAL.Domain;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.VO;
using BravaTia.Server.Enums;
using NHibernate.Transform;
using NHibernate.Type;

namespace BravaTia.Server.DAL.Repositories
{
    #region Imports


    using System.Collections.Generic;
    #endregion Imports
	
    /// <summary>
    /// Permission repository: Methods to access Permission domain
    /// </summary>
    public class PermissionRepository
    {
        #region Members

        /// <summary>
        /// Customer key passed to SessionProducer.Instance.OpenSession by every method here that
        /// opens a session, and to the OptInternetRepository created for IP lookups. It is a public
        /// field, so it can be changed between calls and each later session follows the new value.
        /// </summary>
        public string CustomerName;

        /// <summary>
        /// One log4net logger shared by all instances. MethodBase.GetCurrentMethod().DeclaringType
        /// resolves to PermissionRepository while the static field is initialized, so log entries
        /// are tagged with this class.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion // Members

        #region Constructors

        /// <summary>
        /// Ctor
        /// </summary>
        public PermissionRepository(string custName)
        {
            // Only stores the customer key; no session or connection is opened until a method
            // needs one.
            CustomerName = custName;
        }

        #endregion


        #region Methods

        /// <summary>
        /// Getting The Permissions
        /// </summary>
        /// <returns>IList<Permission></returns>
        public IList<Permission> GetPerEntityPermissions()
        {
            // Stays null when the query throws, so callers receive null rather than an empty list
            // on failure and must check for it.
            IList<Permission> lstResult = null;

            // The using block disposes the session when the method leaves it, including after an
            // exception has been caught and logged.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                try
                {
                    // Keeps only permit-type definitions that are bound to specific features
                    // (ForAllFeatures '0'). Definitions marked '1' for all features are excluded
                    // here.
                    lstResult = session.QueryOver<Permission>().Where(p => p.PermType == (char)PrivilegeType.PrivilegeType_Permit)
                                                               .And(p => p.ForAllFeatures == '0')
                                                               .List();
                }

                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table{0}", ""), ex);
                }
            }

            return lstResult;
        }
        /// <summary>
        /// Opens a session for CustomerName and delegates to the overload below, which does the
        /// filtering and error handling; the session is disposed before the result is returned.
        /// </summary>
        public IList<Permission> GetAllPermissions(bool ignoreAllFeatures = false)
        {
            IList<Permission> lstResult = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                lstResult = GetAllPermissions(session, ignoreAllFeatures);
            }

            return lstResult;
        }
        /// <summary>
        /// Works on a session owned by the caller and does not dispose it. When ignoreAllFeatures
        /// is true only feature-bound definitions (ForAllFeatures '0') are returned; when false
        /// every definition row is read.
        /// </summary>
        public IList<Permission> GetAllPermissions(ISession session, bool ignoreAllFeatures = false)
        {
            IList<Permission> lstResult = null;

            try
            {
                var q = session.QueryOver<Permission>();
                if (ignoreAllFeatures)
                {
                    // The restriction is added to q itself and the returned builder is discarded,
                    // so the List call below still sees the filter.
                    q.Where(p => p.ForAllFeatures == '0');
                }
                lstResult = q.List();
            }

            catch (Exception ex)
            {
                // On any query error the exception is logged and lstResult stays null, which is
                // what the caller receives.
                _logger.Error(string.Format("Error in reading table{0}", ""), ex);
            }

            return lstResult;
        }
        /// <summary>
        /// Getting The Permissions
        /// </summary>
        /// <returns>IList<Permission></returns>
        public IList<Permission> GetPerFeaturePermissions()
        {
            // Null is returned if the HQL fails, for example when the projection below cannot be
            // built.
            IList<Permission> lstResult = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                try
                {
                    // The HQL projection creates each Permission through a constructor that takes
                    // these nine values in exactly this order. If the mapped class has no such
                    // constructor the query throws, the error is logged and null is returned.
                    string strQuery = "select new Permission(p.Name, p.PermType, p.Units, p.IsValueExists, p.Help, p.ID, p.TableName, p.UnitsFieldName, p.ForAllFeatures) from Permission p ";
                    // Keeps definitions whose PermType equals 2. Unlike GetPerEntityPermissions
                    // there is no ForAllFeatures filter, so for-all definitions come back too and
                    // BuildPermissionsQuery gives them its 'ALL' columns.
                    strQuery += "where p.PermType = 2";
                    lstResult = session.CreateQuery(strQuery).List<Permission>();
                }

                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table{0}", ""), ex);
                }
            }

            return lstResult;
        }

        /// <summary>
        /// Gets the Feature Permissions of the specified optionfile. 
        /// </summary>
        /// <param name="iOptFileID">Optionfile ID</param>
        /// <returns></returns>
        public IList<FeaturePermission> GetPerFeaturePermissions(OptionFileFeature feature, int iOptFileID)
        {
            // Stays null if either loading the definitions or running the built query fails.
            IList<FeaturePermission> lstResult = null;

            // Definitions are loaded in their own session before this method opens a second one.
            // If that load fails it returns null; the foreach in BuildPermissionsQuery then throws
            // inside the try below, and this method logs and returns null as well.
            IList<Permission> lstPermissions = GetPerFeaturePermissions();

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                try
                {
                    // The built text has one UNION branch per definition; an empty definition list
                    // produces an empty string.
                    var strQuery = BuildPermissionsQuery(lstPermissions, feature, iOptFileID);

                    var q = session.CreateSQLQuery(strQuery);
                    // Each AddScalar name must equal a column alias produced by
                    // BuildPermissionsQuery and a property of FeaturePermission, because
                    // AliasToBeanResultTransformer assigns properties by alias name; ID and VAL
                    // are read as Int32, the rest as strings.
                    q.AddScalar("ID", NHibernateUtil.Int32)
                    .AddScalar("PERMISSION_NAME", NHibernateUtil.String)
                    .AddScalar("VAL", NHibernateUtil.Int32)
                    .AddScalar("UNITS", NHibernateUtil.String)
                    .AddScalar("FEATURE_NAME", NHibernateUtil.String)
                    .AddScalar("KEYWORD_NAME", NHibernateUtil.String)
                    .AddScalar("KEYWORD_VALUE", NHibernateUtil.String).SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(FeaturePermission)));

                    lstResult = q.List<FeaturePermission>();
                }

                catch (Exception ex)
                {
                    _logger.Error("Error in geting permissions for entity", ex);
                }
            }

            return lstResult;
        }

        /// <summary>
        /// Emits one SELECT per definition and joins them with UNION. Every branch yields the same
        /// seven columns, ID, PERMISSION_NAME, VAL, UNITS, FEATURE_NAME, KEYWORD_NAME and
        /// KEYWORD_VALUE, so the branches line up. For definitions on tables A and B the result
        /// reads "SELECT A.ID, ... \n UNION \n SELECT B.ID, ...".
        /// </summary>
        public string BuildPermissionsQuery(IList<Permission> lstPermissions, OptionFileFeature feature, int iOptFileID)
        {
            // The counter exists only to put UNION before every branch except the first.
            int i = 0;
            var strQuery = "";

            foreach (Permission per in lstPermissions)
            {
                string strTblName = per.TableName;

                // A missing table name is only logged; the loop does not stop and still appends a
                // branch for this definition.
                if (strTblName == null)
                {
                    string strError = String.Format("Unknown table name for{0}", per.Name);
                    _logger.Error(strError);
                }


                if (i != 0)
                {
                    strQuery += "\n UNION \n";
                }

                i++;

                string strUnitsField = per.UnitsFieldName;
                string strPerName = per.Name;

                strQuery += "SELECT " + strTblName;
                // The definition name is written as a constant string column, so each returned row
                // states which definition it came from.
                strQuery += ".ID, '" + strPerName + "' AS PERMISSION_NAME, ";

                // Definitions with a units field return that column as VAL and also select UNITS;
                // those without return null for both. This keeps the column count equal in every
                // branch.
                if (per.UnitsFieldName != null)
                {
                    strQuery += per.UnitsFieldName;
                }
                else
                {
                    strQuery += "null";
                }

                strQuery += " AS VAL, ";

                if (per.UnitsFieldName != null)
                {
                    strQuery += "UNITS";
                }
                else
                {
                    strQuery += "null";
                }

                strQuery += " AS UNITS, ";

                // For-all definitions put the constant 'ALL' into the three feature columns
                // instead of reading them, and the feature filter further down is skipped for
                // them.
                if (per.ForAllFeatures == '1')
                {
                    strQuery += "'ALL' AS FEATURE_NAME,";
                    strQuery += "'ALL' AS KEYWORD_NAME,";
                    strQuery += "'ALL' AS KEYWORD_VALUE ";
                }
                else
                {
                    strQuery += "FEATURE_NAME, ";
                    strQuery += "KEYWORD_NAME, ";
                    strQuery += "KEYWORD_VALUE ";
                }

                strQuery += String.Format("FROM {0} ", strTblName);
                // Joins each permission row to rows of the option permissions table whose NAME
                // equals this definition's name, then limits the rows to the requested option file
                // id.
                strQuery += " INNER JOIN " + Tables.JALDEREN_OPTION_PERMISSIONS + " ON NAME = '" + strPerName + "'";
                strQuery += String.Format(" WHERE OPT_FILE_ID = {0}", iOptFileID);

                if (per.ForAllFeatures == '0')
                {

                    // Feature-bound definitions must match the feature name exactly;
                    // EscapeSqlLiteral doubles any single quote so the value stays inside the
                    // literal.
                    strQuery += String.Format("  AND FEATURE_NAME = '{0}'", EscapeSqlLiteral(feature.FeatureName));

                    // Keyword filtering needs both the keyword name and value to be non-blank. For
                    // example, KeywordName "mode" with KeywordValue " " takes the else branch and
                    // matches only rows whose keyword columns are null or empty.
                    if (!String.IsNullOrWhiteSpace(feature.KeywordName) && !String.IsNullOrWhiteSpace(feature.KeywordValue))
                    {
                        strQuery += String.Format("  AND KEYWORD_NAME = '{0}' AND KEYWORD_VALUE = '{1}'", EscapeSqlLiteral(feature.KeywordName), EscapeSqlLiteral(feature.KeywordValue));
                    }
                    else
                    {
                        strQuery += String.Format("  AND (KEYWORD_NAME IS NULL OR KEYWORD_NAME = '') AND (KEYWORD_VALUE IS NULL OR  KEYWORD_VALUE = '')");
                    }
                }
            }
            return strQuery;
        }


        /// <summary>
        /// Gets the features that have permissions in the specified optionfile. 
        /// </summary>
        /// <param name="iOptFileID"></param>
        /// <returns></returns>
        public IList<OptionFileFeature> GetFeaturesWithPermissions(int iOptFileID)
        {
            // Null is returned if the definitions cannot be read or the built query fails.
            IList<OptionFileFeature> lstResult = null;

            // Passing true leaves out for-all definitions, so only tables that hold feature-bound
            // rows are searched for features.
            IList<Permission> lstPermissions = GetAllPermissions(true);

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                try
                {
                    // With an empty definition list this is an empty string.
                    var strQuery = BuildFeaturesWithPermissionsQuery(lstPermissions, iOptFileID);

                    var q = session.CreateSQLQuery(strQuery);

                    // The aliases FeatureName, KeywordName and KeywordValue set in the builder
                    // must match these scalars and the OptionFileFeature properties the
                    // transformer fills.
                    q.AddScalar("FeatureName", NHibernateUtil.String)
                     .AddScalar("KeywordName", NHibernateUtil.String)
                     .AddScalar("KeywordValue", NHibernateUtil.String).SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(OptionFileFeature)));

                    lstResult = q.List<OptionFileFeature>();
                }

                catch (Exception ex)
                {
                    _logger.Error("Error in geting permissions for entity", ex);
                }
            }

            return lstResult;
        }

        /// <summary>
        /// Emits "SELECT FEATURE_NAME as FeatureName, ... FROM T WHERE OPT_FILE_ID = n" for each
        /// definition's table, joined with UNION. Because SQL UNION drops duplicate rows, a feature
        /// and keyword triple found in several tables or rows is returned once.
        /// </summary>
        public string BuildFeaturesWithPermissionsQuery(IList<Permission> lstPermissions, int iOptFileID)
        {
            int i = 0;
            var strQuery = string.Empty;

            foreach (Permission per in lstPermissions)
            {
                string strTblName = per.TableName;

                if (strTblName == null)
                {
                    string strError = String.Format("Unknown table name for{0}", per.Name);
                    _logger.Error(strError);
                }

                // UNION goes before every branch except the first, so a single definition yields a
                // plain SELECT.
                if (i != 0)
                {
                    strQuery += "\n UNION \n";
                }

                i++;


                strQuery += "SELECT FEATURE_NAME as FeatureName, KEYWORD_NAME as KeywordName, KEYWORD_VALUE as KeywordValue";

                strQuery += String.Format(" FROM {0} ", strTblName);
                strQuery += String.Format(" WHERE OPT_FILE_ID = {0}", iOptFileID);
            }

            return strQuery;
        }


        /// <summary>
        /// Gets the permissions for an entity.
        /// </summary>
        /// <param name="enEntityType">Entity type</param>
        /// <param name="iOptFileID">Optionfile ID</param>
        /// <returns></returns>
        public IList<PerEntityPermissionsData> GetPermissionsForEntityType(OptionEntityType enEntityType, OptionFileFeature feature, int iOptFileID)
        {
            // Stays null on any failure, including an unknown entity type.
            IList<PerEntityPermissionsData> lstResult = null;

            // Only permit-type, feature-bound definitions are passed to the builder.
            IList<Permission> lstPermissions = GetPerEntityPermissions();

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                try
                {
                    // For NONE or an unlisted entity type the builder logs the problem and returns
                    // an empty string.
                    var strQuery = BuildPermissionsQueryForEntityType(lstPermissions, enEntityType, feature, iOptFileID);

                    var q = session.CreateSQLQuery(strQuery);

                    // These names must equal the outer aliases in
                    // BuildPermissionsQueryForEntityType and the PerEntityPermissionsData
                    // properties. Name carries the entity's display name and Entity_ID the id the
                    // rows are sorted by.
                    q.AddScalar("ID", NHibernateUtil.Int32)
                    .AddScalar("PermissionName", NHibernateUtil.String)
                    .AddScalar("Entity_ID", NHibernateUtil.Int32)
                    .AddScalar("Val", NHibernateUtil.Int32)
                    .AddScalar("FeatureName", NHibernateUtil.String)
                    .AddScalar("KeywordName", NHibernateUtil.String)
                    .AddScalar("KeywordValue", NHibernateUtil.String)
                    .AddScalar("Name", NHibernateUtil.String).SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(PerEntityPermissionsData)));

                    lstResult = q.List<PerEntityPermissionsData>();
                }

                catch (Exception ex)
                {
                    _logger.Error("Error in geting permissions for entity", ex);
                }
            }

            return lstResult;
        }


        /// <summary>
        /// Builds the query of getting the permissions for an entity.
        /// </summary>
        /// <param name="enEntityType">Entity type</param>
        /// <param name="iOptFileID">Optionfile ID</param>
        /// <returns></returns>
        private string BuildPermissionsQueryForEntityType(IList<Permission> lstPermissions, OptionEntityType enEntityType, OptionFileFeature feature, int iOptFileID)
        {
            // Wraps the UNION of per-definition SELECTs in an outer SELECT over the derived table
            // TMP_TABLE, so one ORDER BY Entity_ID sorts the rows of every branch together. Each
            // branch joins its permission table to the entity table chosen by GetTableData.
            int i = 0;

            Dictionary<string, string> dictTbData = GetTableData(enEntityType);

            // GetTableData always sets both keys, so these lookups do not throw.
            string strEntityTable = dictTbData["TableName"];
            string strEntityNameField = dictTbData["NameField"];

            // NONE and unlisted entity types leave the table name empty; the method then returns
            // "" instead of building a query.
            if (strEntityTable == "")
            {
                _logger.Error(string.Format("Unknown entity: {0}", enEntityType.ToString()));
                return "";
            }

            // The outer aliases match the scalar names in GetPermissionsForEntityType; the inner
            // branches supply the unaliased column names listed here.
            var strQuery = "SELECT ID, PERMISSION_NAME as PermissionName, Entity_ID, VAL as Val, FEATURE_NAME as FeatureName, KEYWORD_NAME as KeywordName, KEYWORD_VALUE as KeywordValue, NAME as Name FROM (";

            foreach (Permission per in lstPermissions)
            {
                string strTblName = per.TableName;

                if (strTblName == null)
                {
                    string strError = String.Format("Unknown table name for{0}", per.Name);
                    _logger.Error(strError);
                }

                if (i != 0)
                {
                    strQuery += "\n UNION \n";
                }

                i++;

                string strUnitsField = per.UnitsFieldName;
                string strPerName = per.Name;

                // Strip out 'ALL' from the new All permissions. 
                if(strPerName == "EXCLUDEALL")
                {
                    // Only the reported PERMISSION_NAME changes; the table, units field and
                    // filters still come from the original definition.
                    strPerName = "EXCLUDE";
                }
               
                if(strPerName == "INCLUDEALL")
                {
                    strPerName = "INCLUDE";
                }
                
                strQuery += "SELECT " + strTblName;
                strQuery += ".ID, '" + strPerName + "' AS PERMISSION_NAME, ";
                // The permission table's name qualifies ENTITY_ID so it is distinct from the
                // entity table's columns in the join below.
                strQuery += strTblName + ".ENTITY_ID as Entity_ID, ";

                if (per.UnitsFieldName != null)
                {
                    strQuery += per.UnitsFieldName;
                }
                else
                {
                    strQuery += "null";
                }
                strQuery += " AS VAL, ";



                // In this builder each feature branch ends with a comma because the entity name
                // column follows it.
                if (per.ForAllFeatures == '1')
                {
                    strQuery += "'ALL' AS FEATURE_NAME,";
                    strQuery += "'ALL' AS KEYWORD_NAME,";
                    strQuery += "'ALL' AS KEYWORD_VALUE,";
                }
                else
                {
                    strQuery += "FEATURE_NAME, ";
                    strQuery += "KEYWORD_NAME, ";
                    strQuery += "KEYWORD_VALUE, ";
                }

                // Adds the entity name column. For HOST the name field is "HOSTNAME AS NAME ",
                // giving "<computers table>.HOSTNAME AS NAME ", so every entity type reports its
                // name under NAME; for GROUP it is simply "<groups table>.NAME ".
                strQuery += string.Format("{0}.{1} ", strEntityTable, strEntityNameField);

                strQuery += string.Format("FROM {0} ", strTblName);
                // Keeps only permission rows whose ENTITY_ID points at an existing row of the
                // entity table.
                strQuery += string.Format("INNER JOIN {0} ON {1}.ENTITY_ID = {0}.ID", strEntityTable, strTblName);

                // The entity type is written as its underlying integer. For example, a member with
                // value 3 and option file 7 gives " WHERE ENTITY_TYPE = 3 AND OPT_FILE_ID = 7".
                strQuery += string.Format(" WHERE ENTITY_TYPE = {0} AND OPT_FILE_ID = {1}", Convert.ToInt32(enEntityType), iOptFileID);

                if (per.ForAllFeatures == '0')
                {
                    // Both sides are lowered, so the feature name matches case-insensitively.
                    // FeatureName must not be null here or ToLower throws;
                    // GetPermissionsForEntityType catches that, logs it and returns null.
                    strQuery += String.Format("  AND LOWER(FEATURE_NAME) = '{0}'", EscapeSqlLiteral(feature.FeatureName.ToLower()));

                    if (!String.IsNullOrWhiteSpace(feature.KeywordName) && !String.IsNullOrWhiteSpace(feature.KeywordValue))
                    {
                        strQuery += String.Format("  AND KEYWORD_NAME = '{0}' AND KEYWORD_VALUE = '{1}'", EscapeSqlLiteral(feature.KeywordName), EscapeSqlLiteral(feature.KeywordValue));
                    }
                    else
                    {
                        strQuery += String.Format("  AND (KEYWORD_NAME IS NULL OR KEYWORD_NAME = '') AND (KEYWORD_VALUE IS NULL OR  KEYWORD_VALUE = '')");
                    }
                }
            }

            // Closes the derived table so the sort applies to the combined rows.
            strQuery += ") TMP_TABLE ORDER BY Entity_ID";

            return strQuery;
        }

        /// <summary>
        /// Returns a dictionary that always holds the keys TableName and NameField. GROUP and
        /// HOST_GROUP share the groups table. HOST, INTERNET and USER alias their own column to
        /// NAME, and the other types keep the plain NAME column. NONE and unlisted values are
        /// logged and leave TableName empty.
        /// </summary>
        private Dictionary<string, string> GetTableData(OptionEntityType entityType)
        {
            Dictionary<string, string> dictResult = new Dictionary<string, string>();

            // An empty table name is the signal BuildPermissionsQueryForEntityType checks to
            // detect an unknown type.
            var strEntityTable = "";
            var strEntityNameField = "NAME";

            switch (entityType)
            {
                case OptionEntityType.GROUP:
                    strEntityTable = Tables.JALDEREN_GROUPS;
                    break;
                case OptionEntityType.HOST:
                    strEntityTable = Tables.JALDEREN_COMPUTERS;
                    strEntityNameField = "HOSTNAME AS NAME ";
                    break;
                case OptionEntityType.HOST_GROUP:
                    strEntityTable = Tables.JALDEREN_GROUPS;
                    break;
                case OptionEntityType.INTERNET:
                    strEntityTable = Tables.JALDEREN_OPTION_INTERNET;
                    strEntityNameField = "IP AS NAME ";
                    break;
                case OptionEntityType.DISPLAY:
                    strEntityTable = "???????";
                    break;
                case OptionEntityType.USER:
                    strEntityTable = Tables.JALDEREN_USERS;
                    strEntityNameField = "USER_NAME AS NAME ";
                    break;
                // NONE is logged the same way as any unlisted value, and the table name stays
                // empty.
                case OptionEntityType.NONE:
                    {
                        _logger.Error(string.Format("Unknown entity: {0}", entityType.ToString()));
                        break;
                    }
                default:
                    {
                        _logger.Error(string.Format("Unknown entity: {0}", entityType.ToString()));
                        break;
                    }
            }

            dictResult["TableName"] = strEntityTable;
            dictResult["NameField"] = strEntityNameField;

            return dictResult;
        }


        /// <summary>
        /// Builds the query of getting the permissions for an Entity.
        /// </summary>
        /// <param name="lstPermissions">Permissions list</param>
        /// <param name="enEntityType">Entity type</param>
        /// <param name="iOptFileID">Optionfile ID</param>
        /// <returns></returns>
        public string BuildPermissionsQueryForEntity(IList<Permission> lstPermissions, int iEntityID, OptionEntityType enEntityType, int iOptFileID)
        {
            // Builds one UNION branch per definition for a single entity. Every branch yields ID,
            // PERMISSION_NAME, VAL, FEATURE_NAME, NAME and GROUP_ID; there are no UNITS or keyword
            // columns and no feature filter. An empty definition list gives an empty string.
            int i = 0;
            var strQuery = "";

            foreach (Permission per in lstPermissions)
            {
                string strTblName = per.TableName;

                if (strTblName == null)
                {
                    string strError = String.Format("Unknown table name for{0}", per.Name);
                    _logger.Error(strError);
                }

                string strUnitsField = per.UnitsFieldName;

                if (i != 0)
                {
                    strQuery += "\n UNION \n";
                }

                i++;

                string strPerName = per.Name;

                // Strip out 'ALL' from the new All permissions. 
                if (strPerName == "EXCLUDEALL")
                {
                    strPerName = "EXCLUDE";
                }

                if (strPerName == "INCLUDEALL")
                {
                    strPerName = "INCLUDE";
                }

                strQuery += "SELECT " + strTblName;
                strQuery += ".ID, '" + strPerName + "' AS PERMISSION_NAME, ";

                if (per.UnitsFieldName != null)
                {
                    strQuery += per.UnitsFieldName;
                }
                else
                {
                    strQuery += "null";
                }

                strQuery += " AS VAL, ";

                // For-all definitions get "'ALL' AS FEATURE_NAME", the others read the
                // FEATURE_NAME column, and both continue with the same text.
                if (per.ForAllFeatures == '1')
                {
                    strQuery += "'ALL' AS ";
                }
                strQuery += "FEATURE_NAME, ";

                // Group entity types report the group's name and id. Other types get null
                // placeholders so every branch still has six columns.
                if (enEntityType == OptionEntityType.GROUP || enEntityType == OptionEntityType.HOST_GROUP)
                {
                    strQuery += Tables.JALDEREN_GROUPS + ".NAME, " + Tables.JALDEREN_GROUPS + ".ID AS GROUP_ID ";
                }
                else
                {
                    strQuery += " null AS NAME, null AS GROUP_ID ";
                }

                strQuery += string.Format("FROM {0} ", strTblName);

                // The groups table is joined only for group types, which matches the columns
                // chosen above.
                if (enEntityType == OptionEntityType.GROUP || enEntityType == OptionEntityType.HOST_GROUP)
                {
                    strQuery += string.Format("INNER JOIN " + Tables.JALDEREN_GROUPS + " ON {0}.ENTITY_ID = " + Tables.JALDEREN_GROUPS + ".ID", strTblName);
                }

                // All three filters are numeric. For example, type value 1, entity 42 and option
                // file 7 give " WHERE ENTITY_TYPE = 1 AND ENTITY_ID = 42 AND OPT_FILE_ID = 7".
                strQuery += string.Format(" WHERE ENTITY_TYPE = {0} AND ENTITY_ID = {1} AND OPT_FILE_ID = {2}", Convert.ToInt32(enEntityType), iEntityID, iOptFileID);
            }

            return strQuery;
        }

        /// <summary>
        /// Builds the same shape as BuildPermissionsQueryForEntity for a non-group entity. The
        /// entity type is fixed to INTERNET and the entity id is first looked up from the IP
        /// through an OptInternetRepository using the same CustomerName.
        /// </summary>
        public string BuildPermissionsQueryForIP(IList<Permission> lstPermissions, string strIP, int iOptFileID)
        {
            OptInternetRepository optRep = new OptInternetRepository(CustomerName);
            // Null when the lookup returns no id for the address.
            int? iEntityID = optRep.GetIDByIP(strIP);

            int i = 0;
            var strQuery = "";

            foreach (Permission per in lstPermissions)
            {
                string strTblName = per.TableName;

                if (strTblName == null)
                {
                    string strError = String.Format("Unknown table name for{0}", per.Name);
                    _logger.Error(strError);
                }

                string strUnitsField = per.UnitsFieldName;

                if (i != 0)
                {
                    strQuery += "\n UNION \n";
                }

                i++;

                string strPerName = per.Name;

                // Strip the "ALL" from the All permissions. 
                if (strPerName == "EXCLUDEALL")
                {
                    strPerName = "EXCLUDE";
                }

                if (strPerName == "INCLUDEALL")
                {
                    strPerName = "INCLUDE";
                }

                strQuery += "SELECT " + strTblName;
                strQuery += ".ID, '" + strPerName + "' AS PERMISSION_NAME, ";

                if (per.UnitsFieldName != null)
                {
                    strQuery += per.UnitsFieldName;
                }
                else
                {
                    strQuery += "null";
                }

                strQuery += " AS VAL, ";

                // As in the entity builder, for-all definitions report 'ALL' as their feature
                // name.
                if (per.ForAllFeatures == '1')
                {
                    strQuery += "'ALL' AS ";
                }
                strQuery += "FEATURE_NAME, ";
                strQuery += " null AS NAME, null AS GROUP_ID ";

                strQuery += string.Format("FROM {0} ", strTblName);

                // The cast binds before ??, so a null int? boxes to null and the text NULL is
                // written; a found id such as 15 is written as 15.
                strQuery += string.Format(" WHERE ENTITY_TYPE = {0} AND ENTITY_ID = {1} AND OPT_FILE_ID = {2}", Convert.ToInt32(OptionEntityType.INTERNET), (object)iEntityID ?? "NULL", iOptFileID);
            }

            return strQuery;
        }


        /// <summary>
        /// Validates that the permission definition exists or not.
        /// </summary>
        /// <param name="strTableName">Permission Table name</param>
        /// <param name="strFeatureName">Feature name</param>
        /// <param name="iEntityID">Entity ID</param>
        /// <param name="enEntityType">Entity Type</param>
        /// <param name="iOptFileID">Optionfile ID</param>
        /// <returns></returns>
        private bool PermissionDefinitionExists(string strTableName, string strFeatureName, int iEntityID, OptionEntityType enEntityType, int iOptFileID)
        {
            // Stays null unless the query returns a row id.
            int? iCount = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                // Only the table name is concatenated into the text; the feature, entity type,
                // entity id and option file are bound as named parameters.
                string strQueryExists = "SELECT ID FROM " + strTableName;
                strQueryExists = strQueryExists + " WHERE FEATURE_NAME = :featurename";
                strQueryExists += " AND ENTITY_TYPE = :entitytype AND ENTITY_ID = :entityid AND OPT_FILE_ID = :optfileid";

                IQuery iquery = session.CreateSQLQuery(strQueryExists);
                // A null feature name is bound as an empty string.
                iquery.SetString("featurename", strFeatureName ?? "");
                iquery.SetInt32("entitytype", Convert.ToInt32(enEntityType));
                iquery.SetInt32("entityid", Convert.ToInt32(iEntityID));
                iquery.SetInt32("optfileid", Convert.ToInt32(iOptFileID));

                // UniqueResult yields the ID of the single matching row, or null when none
                // matches; any non-null id means the definition exists.
                iCount = iquery.UniqueResult<int?>();
            }

            if (iCount != null && iCount.HasValue)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the Insert permission query for entity.
        /// </summary>
        /// <param name="strFeatureName">Feature name</param>
        /// <param name="strTableName">Permission table name</param>
        /// <param name="strUnitsFieldName">Permission units field name</param>
        /// <param name="strValue">The value that will be stored in the permission units</param>
        /// <param name="enEntityType">Entity type</param>
        /// <param name="iEntityID">Entity ID</param>
        /// <param name="iOptFileID">Optionfile ID</param>
        /// <returns></returns>
        public string BuildInsertPermissionQueryForEntity(string strFeatureName, string strTableName, string strUnitsFieldName, string strValue, OptionEntityType enEntityType, int iEntityID, int iOptFileID)
        {
            string strQuery = "";

            // Example with table T, units field U, feature a'b and value 5: "INSERT INTO T (
            // FEATURE_NAME, ENTITY_TYPE, ENTITY_ID, OPT_FILE_ID , U ) VALUES ( 'a''b',
            // :entitytype, :entityid, :optfileid, '5' )".
            strQuery = "INSERT INTO " + strTableName + " ( FEATURE_NAME, ENTITY_TYPE, ENTITY_ID, OPT_FILE_ID ";

            if (strUnitsFieldName != null)
            {
                strQuery = strQuery + ", " + strUnitsFieldName;
            }

            // The feature name is placed inline as an escaped literal. Entity type, entity id and
            // option file remain the named parameters :entitytype, :entityid and :optfileid, which
            // the caller must bind before executing.
            strQuery = strQuery + " ) VALUES ( '" + EscapeSqlLiteral(strFeatureName) + "', :entitytype, :entityid, :optfileid";

            // The units column and its value are added together, so the column list and value list
            // keep the same length.
            if (strUnitsFieldName != null)
            {
                // The value is always written as a quoted string literal; a null value becomes ''
                // because concatenating null adds nothing.
                strQuery = strQuery + ", '" + EscapeSqlLiteral(strValue) + "'";
            }

            strQuery += " )";

            return strQuery;
        }


        /// <summary>
        /// Builds the Update permission query for entity.
        /// </summary>
        /// <param name="strFeatureName">Feature name</param>
        /// <param name="strTableName">Permission table name</param>
        /// <param name="strUnitsFieldName">Permission unit field name</param>
        /// <param name="strValue">Value</param>
        /// <param name="iEntityID">Entity ID</param>
        /// <param name="enEntityType">Entity Type</param>
        /// <param name="iOptFileID">Optionfile ID</param>
        /// <returns></returns>
        public string BuildUpdatePermissionQueryForEntity(string strFeatureName, string strTableName, string strUnitsFieldName, string strValue, int iEntityID, OptionEntityType enEntityType, int iOptFileID)
        {
            string strQuery = "";

            // Sets only the units column, on rows whose feature name matches. The caller must bind
            // the same three named parameters as for the insert.
            strQuery = "UPDATE " + strTableName + " SET " + strUnitsFieldName + " = '" + EscapeSqlLiteral(strValue) + "'";
            strQuery = strQuery + " WHERE FEATURE_NAME = '" + EscapeSqlLiteral(strFeatureName) + "' AND ENTITY_TYPE = :entitytype AND ENTITY_ID = :entityid AND OPT_FILE_ID = :optfileid";

            return strQuery;
        }

        /// <summary>
        /// Builds the delete permission query for entity.
        /// </summary>
        /// <param name="strTableName">Permission table name</param>
        /// <returns></returns>
        public string BuildDeletePermissionQueryForEntity(string strTableName)
        {
            string strQuery = "";

            // Removes every row of the entity in this table for the option file, whatever its
            // feature; the caller binds :entitytype, :entityid and :optfileid.
            strQuery = "DELETE FROM " + strTableName;
            strQuery += " WHERE ENTITY_TYPE = :entitytype AND ENTITY_ID = :entityid AND OPT_FILE_ID = :optfileid";

            return strQuery;
        }

        /// <summary>
        /// Doubles single quotes so that a value can be placed inside an SQL string literal.
        /// </summary>
        private static string EscapeSqlLiteral(string strValue)
        {
            // Doubles each single quote, for example "it's" becomes "it''s". Null stays null, and
            // a null concatenated into a query adds no text.
            return strValue == null ? null : strValue.Replace("'", "''");
        }

        #endregion // Methods
    }
}
