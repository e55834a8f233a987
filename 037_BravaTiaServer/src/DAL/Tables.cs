/*
 * Holds database table names as strings, plus the column names of two tables in the nested GROUPS
 * and PROJECTS classes. Every table name passes through HandleConvention, which lowercases it when
 * the db_type setting is exactly "MySql". Column names in GROUPS and PROJECTS are written directly
 * and never pass through that conversion, so they keep their upper case on every setting.
 */
using System;
using BravaTia.Server.Properties;

namespace BravaTia.Server.DAL
{
	public static class Tables
	{
		/// <summary>
		/// Names are fixed once, when the type is first used. Changing the database type setting
		/// later has no effect until the process restarts. On MySQL "JALDEREN_USERS" becomes
		/// "jalderen_users"; on any other setting it is returned unchanged.
		/// </summary>
		private static string HandleConvention(string value)
		{
			if (!needsLowercase)
			{
				return value;
			}
			return value.ToLowerInvariant();
		}
        /// <summary>
        /// Static field initializers run in textual order, so this field must stay above every
        /// HandleConvention call. If it were moved below them, it would still be false when they
        /// run, and no name would be lowercased. Equals is ordinal and case-sensitive, so a setting
        /// of "mysql" or "MySQL" leaves names upper case. A null db_type would throw during type
        /// initialization, and every member of Tables would then fail with
        /// TypeInitializationException.
        /// </summary>
        private static readonly bool needsLowercase = BravaTia.Server.Properties.Settings.Default.db_type.Equals("MySql");
		/// <summary>
		/// These fields are static readonly rather than const because their values depend on a
		/// runtime setting. For the same reason they cannot be used in attribute arguments or
		/// switch case labels.
		/// </summary>
		public static readonly string JALDEREN_OPTION_INCLUDED = HandleConvention("JALDEREN_OPTION_INCLUDED");
		public static readonly string JALDEREN_OPTION_INTERNET = HandleConvention("JALDEREN_OPTION_INTERNET");
		public static readonly string JALDEREN_OPTION_LINGER = HandleConvention("JALDEREN_OPTION_LINGER");
		public static readonly string JALDEREN_OPTION_MAX = HandleConvention("JALDEREN_OPTION_MAX");
		public static readonly string JALDEREN_OPTION_MAX_BORROW_HOURS = HandleConvention("JALDEREN_OPTION_MAX_BORROW_HOURS");
		public static readonly string JALDEREN_OPTION_MAX_OVERDRAFT = HandleConvention("JALDEREN_OPTION_MAX_OVERDRAFT");
		public static readonly string JALDEREN_OPTION_PERMISSIONS = HandleConvention("JALDEREN_OPTION_PERMISSIONS");
		public static readonly string JALDEREN_OPTION_POLICY = HandleConvention("JALDEREN_OPTION_POLICY");
		/// <summary>
		/// The order of these fields does not matter among themselves, since each one depends only
		/// on needsLowercase and its own literal.
		/// </summary>
		public static readonly string ACL_ENTITIES_TO_RESOURCES = HandleConvention("ACL_ENTITIES_TO_RESOURCES");
		public static readonly string JALDEREN_OPTION_POLICY_VALUES = HandleConvention("JALDEREN_OPTION_POLICY_VALUES");
		public static readonly string ACL_GROUPS_TO_ROLES = HandleConvention("ACL_GROUPS_TO_ROLES");
		public static readonly string ACL_RESOURCES = HandleConvention("ACL_RESOURCES");
		public static readonly string JALDEREN_OPTION_RESERVED = HandleConvention("JALDEREN_OPTION_RESERVED");
		public static readonly string ACL_ROLES = HandleConvention("ACL_ROLES");
		public static readonly string JALDEREN_OPTION_TIMEOUT = HandleConvention("JALDEREN_OPTION_TIMEOUT");
		public static readonly string ACL_ROLES_TO_ROLES = HandleConvention("ACL_ROLES_TO_ROLES");
		public static readonly string JALDEREN_OPTION_UNRECOGNIZED = HandleConvention("JALDEREN_OPTION_UNRECOGNIZED");
		public static readonly string JALDEREN_PERMANENT_QUERIES = HandleConvention("JALDEREN_PERMANENT_QUERIES");
		public static readonly string ACL_USERS_TO_ROLES = HandleConvention("ACL_USERS_TO_ROLES");
		public static readonly string BROKER_LM_COMMANDS = HandleConvention("BROKER_LM_COMMANDS");
		public static readonly string BROKER_LM_PORT_STATUS = HandleConvention("BROKER_LM_PORT_STATUS");
		public static readonly string JALDEREN_PROC_FEATURES = HandleConvention("JALDEREN_PROC_FEATURES");
		public static readonly string BROKER_MATCH_STATISTICS = HandleConvention("BROKER_MATCH_STATISTICS");
		public static readonly string JALDEREN_PROC_UNRELEASED = HandleConvention("JALDEREN_PROC_UNRELEASED");
		public static readonly string JALDEREN_AGENT_PROCESSES = HandleConvention("JALDEREN_AGENT_PROCESSES");
		public static readonly string JALDEREN_PROCESS_PRODUCTS = HandleConvention("JALDEREN_PROCESS_PRODUCTS");
		public static readonly string JALDEREN_ALERTS = HandleConvention("JALDEREN_ALERTS");
		public static readonly string JALDEREN_PRODUCTS_FEATURES = HandleConvention("JALDEREN_PRODUCTS_FEATURES");
		public static readonly string JALDEREN_ALERTS_DESTINATIONS = HandleConvention("JALDEREN_ALERTS_DESTINATIONS");
		public static readonly string JALDEREN_PROJECTS = HandleConvention("JALDEREN_PROJECTS");
		public static readonly string JALDEREN_ALERTS_RULES = HandleConvention("JALDEREN_ALERTS_RULES");
		public static readonly string JALDEREN_PROJECTS_GROUPS = HandleConvention("JALDEREN_PROJECTS_GROUPS");
		public static readonly string JALDEREN_PROJECTS_USERS = HandleConvention("JALDEREN_PROJECTS_USERS");
		public static readonly string JALDEREN_ALERTS_RULES_CONDITIONS = HandleConvention("JALDEREN_ALERTS_RULES_CONDITIONS");
		public static readonly string JALDEREN_RESERVATIONS = HandleConvention("JALDEREN_RESERVATIONS");
		public static readonly string JALDEREN_ALERTS_RULES_DEST_USERS = HandleConvention("JALDEREN_ALERTS_RULES_DEST_USERS");
		public static readonly string JALDEREN_ALERTS_RULES_DEST_SERVERS = HandleConvention("JALDEREN_ALERTS_RULES_DEST_SERVERS");
		public static readonly string JALDEREN_SESSION_IDLE_TIMES = HandleConvention("JALDEREN_SESSION_IDLE_TIMES");
		public static readonly string JALDEREN_ALERTS_RULES_DESTINATIONS = HandleConvention("JALDEREN_ALERTS_RULES_DESTINATIONS");
		public static readonly string JALDEREN_SHUTDOWN_REQUESTS = HandleConvention("JALDEREN_SHUTDOWN_REQUESTS");
		public static readonly string JALDEREN_BROKERS = HandleConvention("JALDEREN_BROKERS");
		public static readonly string JALDEREN_STATISTICS_CLOSINGS = HandleConvention("JALDEREN_STATISTICS_CLOSINGS");
		public static readonly string JALDEREN_CASCADING_SEQUENCES = HandleConvention("JALDEREN_CASCADING_SEQUENCES");
		public static readonly string JALDEREN_COMPUTERS = HandleConvention("JALDEREN_COMPUTERS");
		public static readonly string JALDEREN_CONFIG = HandleConvention("JALDEREN_CONFIG");
		public static readonly string JALDEREN_CONFIG_DO_NOT_SAVE = HandleConvention("JALDEREN_CONFIG_DO_NOT_SAVE");
		public static readonly string JALDEREN_TMP_AD_GRP_USRS = HandleConvention("JALDEREN_TMP_AD_GRP_USRS");
		public static readonly string JALDEREN_CONFIG_LDAP_DOMAINS = HandleConvention("JALDEREN_CONFIG_LDAP_DOMAINS");
		public static readonly string JALDEREN_TMP_LEVELS = HandleConvention("JALDEREN_TMP_LEVELS");
		public static readonly string JALDEREN_TMP_NO_DELETE = HandleConvention("JALDEREN_TMP_NO_DELETE");
		public static readonly string JALDEREN_CONFIG_LDAP_SYNC_DEF = HandleConvention("JALDEREN_CONFIG_LDAP_SYNC_DEF");
		public static readonly string JALDEREN_CONFIG_LDAP_SYNC_DAYS = HandleConvention("JALDEREN_CONFIG_LDAP_SYNC_DAYS");
		public static readonly string JALDEREN_TMP_TIMES = HandleConvention("JALDEREN_TMP_TIMES");
		public static readonly string JALDEREN_CONFIG_UNREPORTED = HandleConvention("JALDEREN_CONFIG_UNREPORTED");
		public static readonly string JALDEREN_USED_LICENSES_HS = HandleConvention("JALDEREN_USED_LICENSES_HS");
		public static readonly string JALDEREN_DATA_CLEANUP = HandleConvention("JALDEREN_DATA_CLEANUP");
		public static readonly string JALDEREN_USER_SETTINGS = HandleConvention("JALDEREN_USER_SETTINGS");
		public static readonly string JALDEREN_DENIALS = HandleConvention("JALDEREN_DENIALS");
		public static readonly string JALDEREN_PENDING_DENIALS = HandleConvention("JALDEREN_PENDING_DENIALS");
		public static readonly string JALDEREN_USERS = HandleConvention("JALDEREN_USERS");
		public static readonly string JALDEREN_USER_PASSWORD_HISTORY = HandleConvention("JALDEREN_USER_PASSWORD_HISTORY");
		public static readonly string JALDEREN_EASYADMIN_ALERTS = HandleConvention("JALDEREN_EASYADMIN_ALERTS");
		public static readonly string JALDEREN_VENDORS = HandleConvention("JALDEREN_VENDORS");
		public static readonly string JALDEREN_FEATURE_USAGE_REQUEST = HandleConvention("JALDEREN_FEATURE_USAGE_REQUEST");
		public static readonly string JALDEREN_VENDORS_DEFINITIONS = HandleConvention("JALDEREN_VENDORS_DEFINITIONS");
		public static readonly string JALDEREN_FEATURES_DESCRIPTION_LUT = HandleConvention("JALDEREN_FEATURES_DESCRIPTION_LUT");
		public static readonly string JALDEREN_VERSION = HandleConvention("JALDEREN_VERSION");
		public static readonly string JALDEREN_GENERAL_HOUR_STATISTICS = HandleConvention("JALDEREN_GENERAL_HOUR_STATISTICS");
		public static readonly string JALDEREN_WORKDAYS = HandleConvention("JALDEREN_WORKDAYS");
		public static readonly string JALDEREN_GROUPS = HandleConvention("JALDEREN_GROUPS");
		public static readonly string JALDEREN_GROUPS_COMPUTERS = HandleConvention("JALDEREN_GROUPS_COMPUTERS");
		public static readonly string JALDEREN_GROUPS_RELATIONS = HandleConvention("JALDEREN_GROUPS_RELATIONS");
		public static readonly string JALDEREN_GROUPS_USERS = HandleConvention("JALDEREN_GROUPS_USERS");
		public static readonly string JALDEREN_LDAP_ENTITIES = HandleConvention("JALDEREN_LDAP_ENTITIES");
		public static readonly string JALDEREN_LDAP_SYNC_ENTITIES = HandleConvention("JALDEREN_LDAP_SYNC_ENTITIES");
		public static readonly string JALDEREN_LICENSE_INVENTORY = HandleConvention("JALDEREN_LICENSE_INVENTORY");
		public static readonly string JALDEREN_LICENSE_PACKAGE_COMPONENTS = HandleConvention("JALDEREN_LICENSE_PACKAGE_COMPONENTS");
		public static readonly string JALDEREN_PERSISTED_MESSAGE = HandleConvention("JALDEREN_PERSISTED_MESSAGE");
		public static readonly string JALDEREN_LICENSE_PROCUREMENT = HandleConvention("JALDEREN_LICENSE_PROCUREMENT");
		public static readonly string JALDEREN_LICENSE_QUANTITIES = HandleConvention("JALDEREN_LICENSE_QUANTITIES");
		public static readonly string JALDEREN_LICENSE_SERVERS = HandleConvention("JALDEREN_LICENSE_SERVERS");
		public static readonly string JALDEREN_LM_FILES_FOR_DOWNLOAD = HandleConvention("JALDEREN_LM_FILES_FOR_DOWNLOAD");
		public static readonly string JALDEREN_PROJECT_TO_SESSION_REQUEST = HandleConvention("JALDEREN_PROJECT_TO_SESSION_REQUEST");
		public static readonly string JALDEREN_LM_HOSTS = HandleConvention("JALDEREN_LM_HOSTS");
		public static readonly string JALDEREN_LM_LICENSE_FILES = HandleConvention("JALDEREN_LM_LICENSE_FILES");
		public static readonly string JALDEREN_LM_UPTIME = HandleConvention("JALDEREN_LM_UPTIME");
		public static readonly string JALDEREN_LOG_BORROW_ACTIONS = HandleConvention("JALDEREN_LOG_BORROW_ACTIONS");
		public static readonly string JALDEREN_MESSAGE_TYPES = HandleConvention("JALDEREN_MESSAGE_TYPES");
		public static readonly string JALDEREN_MESSAGES_HS = HandleConvention("JALDEREN_MESSAGES_HS");
		public static readonly string JALDEREN_MONITORED_PROCS = HandleConvention("JALDEREN_MONITORED_PROCS");
		public static readonly string JALDEREN_NEW_VER_NOTIFICATIONS = HandleConvention("JALDEREN_NEW_VER_NOTIFICATIONS");
		public static readonly string JALDEREN_OPTION_BORROW_LOWWATER = HandleConvention("JALDEREN_OPTION_BORROW_LOWWATER");
		public static readonly string JALDEREN_OPTION_COMMENT = HandleConvention("JALDEREN_OPTION_COMMENT");
		public static readonly string JALDEREN_OPTION_EXCLUDE_BORROW = HandleConvention("JALDEREN_OPTION_EXCLUDE_BORROW");
		public static readonly string JALDEREN_OPTION_EXCLUDEALL = HandleConvention("JALDEREN_OPTION_EXCLUDEALL");
		public static readonly string JALDEREN_OPTION_EXCLUDED = HandleConvention("JALDEREN_OPTION_EXCLUDED");
		public static readonly string JALDEREN_OPTION_FILE_GROUP = HandleConvention("JALDEREN_OPTION_FILE_GROUP");
		public static readonly string JALDEREN_OPTION_FILE_HOSTGROUP = HandleConvention("JALDEREN_OPTION_FILE_HOSTGROUP");
		public static readonly string JALDEREN_OPTION_FILES = HandleConvention("JALDEREN_OPTION_FILES");
		public static readonly string JALDEREN_OPTION_INCLUDE_BORROW = HandleConvention("JALDEREN_OPTION_INCLUDE_BORROW");
		public static readonly string JALDEREN_OPTION_INCLUDEALL = HandleConvention("JALDEREN_OPTION_INCLUDEALL");
		public static readonly string JALDEREN_FEATURE_USAGE_STATISTICS = HandleConvention("JALDEREN_FEATURE_USAGE_STATISTICS");
		public static readonly string JALDEREN_PROJECTS_USAGE = HandleConvention("JALDEREN_PROJECTS_USAGE");
		public static readonly string JALDEREN_ROUTER_STATUS = HandleConvention("JALDEREN_ROUTER_STATUS");
		public static readonly string JALDEREN_ROUTER_GROUPS = HandleConvention("JALDEREN_ROUTER_GROUPS");
		public static readonly string JALDEREN_ROUTER_GROUP_INSTRUCTIONS = HandleConvention("JALDEREN_ROUTER_GROUP_INSTRUCTIONS");
		public static readonly string JALDEREN_ROUTER_ACTIVITY_LOGS = HandleConvention("JALDEREN_ROUTER_ACTIVITY_LOGS");
		public static readonly string JALDEREN_ROUTERS = HandleConvention("JALDEREN_ROUTERS");
		public static readonly string JALDEREN_ROUTER_PORT_STATISTICS = HandleConvention("JALDEREN_ROUTER_PORT_STATISTICS");
		public static readonly string JALDEREN_AGENT_PROCEDURE_TEMPLATE = HandleConvention("JALDEREN_AGENT_PROCEDURE_TEMPLATE");
		public static readonly string JALDEREN_AGENT_STEP = HandleConvention("JALDEREN_AGENT_STEP");
		/// <summary>
		/// The field name and the table name differ here. Queries get the shorter
		/// "JALDEREN_LICSRV_CONFIG_REQUEST", lowercased on MySQL like the rest.
		/// </summary>
		public static readonly string JALDEREN_LICENSE_SERVER_CONFIG_REQUEST = HandleConvention("JALDEREN_LICSRV_CONFIG_REQUEST");
		public static readonly string JALDEREN_CONFIG_EXCLUDE_DENIALS = HandleConvention("JALDEREN_CONFIG_EXCLUDE_DENIALS");
        public static readonly string JALDEREN_ACTIVE_AGENT_USERS = HandleConvention("JALDEREN_ACTIVE_AGENT_USERS");
        public static readonly string JALDEREN_AUDIT_MAIN_SUB_VENDORS = HandleConvention("JALDEREN_AUDIT_MAIN_SUB_VENDORS");
		/// <summary>
		/// TFLX names follow the same rule as the JALDEREN and ACL names: only their case can
		/// change.
		/// </summary>
		public static readonly string TFLX_VENDORS = HandleConvention("TFLX_VENDORS");
		public static readonly string TFLX_FAMILIES = HandleConvention("TFLX_FAMILIES");
		public static readonly string TFLX_FAMILIES_DEFAULT = HandleConvention("TFLX_FAMILIES_DEFAULT");
		public static readonly string TFLX_FAMILY_FEATS = HandleConvention("TFLX_FAMILY_FEATS");
		public static readonly string TFLX_FAMILY_FEATS_DEFAULT = HandleConvention("TFLX_FAMILY_FEATS_DEFAULT");
		public static readonly string TFLX_USAGE = HandleConvention("TFLX_USAGE");
		        /// <summary>
		        /// These constants are not passed through HandleConvention. On MySQL,
		        /// Tables.JALDEREN_GROUPS is lowercased while these column names stay upper case.
		        /// </summary>
		        public static class GROUPS
        {
            /// <summary>
            /// GroupName here and ProjectName in PROJECTS both hold "NAME". Only the enclosing
            /// class tells the two apart.
            /// </summary>
            public const string GroupName = "NAME";
            /// <summary>
            /// Unlike its neighbours, Id is a property, so it cannot appear in constant contexts
            /// such as switch labels or attribute arguments. Its value is "ID" in both classes.
            /// </summary>
            public static string Id { get { return "ID"; } }
            /// <summary>
            /// Const values are copied into calling code at compile time. Changing one therefore
            /// takes effect in other assemblies only after they are rebuilt.
            /// </summary>
            public const string CreationSource = "SOURCE";
            public const string IsValid = "IS_VALID";
            public const string IsUsersGroup = "IS_USERS_GROUP";
            public const string IsComputersGroup = "IS_COMPUTERS_GROUP";
            public const string OriginalName = "ORIGINAL_NAME";
            public const string LastModified = "LAST_MODIFIED";
            public const string DefaultProjectId = "DEFAULT_PROJECT_ID";
            /// <summary>
            /// Like the column names, this value is not case-converted on MySQL.
            /// </summary>
            public const string IdGenerator = "GEN_GROUP_ID";
        }

        /// <summary>
        /// Follows the same pattern as GROUPS: raw upper-case names, with Id as a property and
        /// every other member a const.
        /// </summary>
        public static class PROJECTS
        {
            public static string Id { get { return "ID"; } }
            public const string ProjectName = "NAME";
            public const string IsValid = "IS_VALID";
            /// <summary>
            /// Only the start and end column names carry a _UTC suffix. CreatedDate does not, and
            /// nothing here converts time zones.
            /// </summary>
            public const string StartDate = "START_TIME_UTC";
            public const string EndDate = "END_TIME_UTC";
            public const string CreatedDate = "CREATED_DATE";
            public const string CreationSource = "CREATED_IN";
            public const string AllocatedTime = "ALLOCATED_TIME";
            public const string Priority = "PRIORITY";
            public const string PercentDone = "PERCENT_DONE";
            public const string IdGenerator = "GEN_PROJECT_ID";
        }
	}
}
