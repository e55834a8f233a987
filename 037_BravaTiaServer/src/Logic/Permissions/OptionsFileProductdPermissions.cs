/*
 * Supplies two fixed lists of string keys: one of identifiers for control-panel menu entries,
 * report table columns, filters and project or history actions, and one of role identifiers. Both
 * are static read-only properties with no shared state, so they can be read in any order and
 * without creating an instance. Each read builds its list afresh from literals in the getter.
 */
using System.Collections.Generic;
using System.Web;

namespace BravaTia.Server.Logic.Permissions
{
    /// <summary>
    /// Holds no instance members, so an instance carries nothing; callers use the static properties
    /// through the class name.
    /// </summary>
    public class OptionsFileProductdPermissions
    {
        /// <summary>
        /// Keys are grouped by prefix, such as control_panel_menu_ for menu entries,
        /// currently_consumed_licenses_column_ for columns of that table, and denials_filter_ or
        /// license_usage_filter_ for filters, so a new key should follow the prefix of the screen
        /// it belongs to.
        /// </summary>
        public static List<string> DisabledResources
        {
            get{
                // A new List is created on every get, so a caller that adds or removes entries
                // changes only its own copy and the next reader still sees the full set; reading
                // inside a loop allocates a fresh list each time, so a caller may keep one
                // reference instead.
                return new List<string> {
"currently_consumed_licenses_column_close_application", 
"currently_consumed_licenses_column_remove_license", 
"currently_consumed_licenses_column_username", 
"control_panel_menu_currently_consumed_licenses", 
"control_panel_menu_denials", 
"control_panel_menu_group_usage", 
"control_panel_menu_license_activity", 
"control_panel_menu_license_usage", 
"control_panel_menu_licenses", 
"control_panel_menu_project_usage", 
"control_panel_menu_released_licenses", 
"control_panel_menu_project_list", 
"add_project", 
"delete_project", 
"edit_project", 
"add_project_members", 
"add_project_groups", 
"enable_project", 
"disable_project", 
"remove_project_members", 
"remove_project_groups", 
"control_panel_menu_general_statistics", 
"control_panel_menu_selected_feature_statistics", 
"control_panel_menu_feature_usage_status", 
"control_panel_menu_license_procurement", 
"control_panel_menu_license_not_in_use", 
"delete_history", 
"control_panel_menu_recent_feature_denials",
"control_panel_menu_license_utilization", 
"control_panel_menu_license_usage_heatmap", 
"currently_consumed_licenses_column_workstation", 
"license_activity_column_workstation", 
"license_activity_column_username", 
"control_panel_menu_active_users_report", 
"currently_consumed_licenses_column_host_id", 
"currently_consumed_licenses_column_first_name", 
"currently_consumed_licenses_column_last_name", 
"currently_consumed_licenses_column_phone_number", 
"currently_consumed_licenses_column_email", 
"currently_consumed_licenses_column_start_time", 
"currently_consumed_licenses_column_ip", 
"currently_consumed_licenses_column_duration", 
"currently_consumed_licenses_column_borrowed", 
"currently_consumed_licenses_column_linger_time", 
"currently_consumed_licenses_column_linger_due", 
"currently_consumed_licenses_column_recent_application_idle_period", 
"currently_consumed_licenses_column_workstation_idle_time", 
"currently_consumed_licenses_column_idle_times", 
"currently_consumed_licenses_column_group", 
"currently_consumed_licenses_column_project", 
"currently_consumed_licenses_column_vendor", 
"currently_consumed_licenses_column_server", 
"currently_consumed_licenses_column_feature", 
"currently_consumed_licenses_column_product_name", 
"currently_consumed_licenses_column_version", 
"currently_consumed_licenses_column_additional_key", 
"currently_consumed_licenses_column_license_type", 
"currently_consumed_licenses_column_handle", 
"currently_consumed_licenses_column_total_licenses", 
"currently_consumed_licenses_column_consumed_tokens", 
"currently_consumed_licenses_filter_workstation", 
"currently_consumed_licenses_filter_user", 
"license_activity_filter_workstation", 
"license_activity_filter_user", 
"license_activity_column_first_name", 
"license_activity_column_last_name", 
"license_activity_column_ip", 
"license_activity_column_host_ids", 
"denials_filter_workstation", 
"denials_filter_user", 
"denials_column_user_name", 
"denials_column_first_name", 
"denials_column_last_name", 
"denials_column_workstation", 
"add_project_members_groups", 
"remove_project_members_groups", 
"view_unmanaged_processes", 
"edit_unmanaged_processes",
"license_activity_column_email",
"license_usage_filter_user", 
"license_usage_filter_workstation", 
"view_dashboard",
"view_router_monitoring",

"control_panel_menu_feature_usage_per_group",
"control_panel_menu_feature_usage_per_user",

"scheduling_reports_show_all",
"scheduling_reports_show"
                };
            }
        }

        /// <summary>
        /// Role keys share the _role suffix and sit apart from the resource keys, so the two lists
        /// can be used independently.
        /// </summary>
        public static List<string> DisabledRoles
        {
            get {
                // As with the resources, each get returns a separate list, and nothing in this
                // class depends on the order of the entries.
                return new List<string> {
"bravatia_users_role",
"config_role",
"agent_query_role", 
"guest_role", 
"product_manager_role", 
"procurement_manager_role", 
"license_manager_role", 
"it_controlling_role",
"department_manager_role",
"project_manager_role",
"general_user_role"
                };
            }
        }
    }
}
