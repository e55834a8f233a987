using BravaTia.Shared.Enums;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The message types of the application modules (monitored processes, user settings, brokers,
    /// host and idle-time charts...) under the names the XML parser checks them by; each one is the
    /// MessageTypes value that the UI listener dispatches to that parser's caller.
    /// </summary>
    public static class AppModulesEnum
    {
        public const MessageTypes CurrentlyConsumedLicensesRequest = MessageTypes.ACTIVE_PRODUCTS2_REQUEST;
        public const MessageTypes AdministerHostRequest = MessageTypes.ADMINISTER_HOST_REQUEST;
        public const MessageTypes MonitoredProcessDetailsRequest = MessageTypes.GET_PROCESS_FEATURES_REQUEST;
        public const MessageTypes MonitoredProcessDeleteRequest = MessageTypes.DELETE_MONITORED_PROCESS_REQUEST;
        public const MessageTypes MonitoredProcessAddRequest = MessageTypes.ADD_MONITORED_PROCESS_REQUEST;
        public const MessageTypes MonitoredProcessEditRequest = MessageTypes.UPDATE_MONITORED_PROCESSES_REQUEST;
        public const MessageTypes SaveMonitoredFeatureRequest = MessageTypes.ADD_FEATURE_TO_PROCESS_REQUEST;
        public const MessageTypes DeleteMonitoredFeatureRequest = MessageTypes.REMOVE_PROCESS_FEATURE_REQUEST;
        public const MessageTypes AddVendorFeaturesRequest = MessageTypes.ADD_VENDORFEATURES_TO_PROCESS_REQUEST;
        public const MessageTypes LicensesProcurementRequest = MessageTypes.GET_LICENSE_PROCUREMENT_REQUEST;
        public const MessageTypes GetUserSettingsDetails = MessageTypes.GET_USER_SETTINGS_REQUEST;
        public const MessageTypes ReleaseMethodsNotificationRequest = MessageTypes.GET_LICENSE_RELEASE_METHOD_REQUEST;
        public const MessageTypes SaveUserSettings = MessageTypes.SAVE_USER_SETTINGS_REQUEST;
        public const MessageTypes RemoveBrokerRequest = MessageTypes.REMOVE_LICENSE_HOST_REQUEST;
        public const MessageTypes GetHostDownTimeChart = MessageTypes.GET_HOSTS_AVAILABLE_REQUEST;
        public const MessageTypes GetSessionIdleTimesChart = MessageTypes.GET_SESSION_IDLE_TIMES_REQUEST;
    }
}
