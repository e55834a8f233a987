/*
 * Wraps one incoming SOAP request and turns it into the typed request objects and settings lists
 * that the service logic asks for. The constructor runs first and does all the shared setup. It
 * fills in missing base info, normalizes the customer id, builds a RequestHeader from the user's
 * locale settings with fixed fallbacks, marks exports, and logs a one-line summary of the
 * parameters. Each getter afterwards casts the stored request through ConvertRequestByType, which
 * throws when the request is not of the wanted type. Date-range getters then convert the user's
 * local times to UTC, or widen dates to whole days, before returning.
 */
namespace BravaTia.Server
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using BravaTia.Server.DAL.Domain;
    using BravaTia.Server.Logic;
    using BravaTia.Server.Services;
    using BravaTia.Server.Services.DataContracts;
    using BravaTia.Server.Services.DataContracts.NNU;
    using BravaTia.Server.Services.DataContracts.TokenFlex;
    using BravaTia.Server.VO;
    using BravaTia.Shared.VO;

    using SharedEnums = BravaTia.Shared.Enums;

    public class SoapAnalyzer : IAnalyzer
    {
        /// <summary>
        /// The request as received and normalized by the constructor. Every typed getter returns
        /// this same object cast to a subtype, not a copy, so edits made by a getter or its caller
        /// are seen by all later getters.
        /// </summary>
        private BaseRequest _request;
        /// <summary>
        /// Built once in the constructor from the user's locale settings or the defaults; IsExport
        /// reads its XslFormat.
        /// </summary>
        private RequestHeader _requestHeader;
        protected log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(SoapAnalyzer));

        /// <summary>
        /// Mutates the passed request: it may create BaseInfo and PagingData and always rewrites
        /// BaseInfo.CustomerId. The request is dereferenced at once, so it has to be non-null.
        /// </summary>
        public SoapAnalyzer(BaseRequest request, AuthenticationDto authentication)
        {
            // A null authentication becomes AuthenticationDto.NullObject, so Authentication is
            // non-null for the life of the analyzer.
            this.Authentication = authentication ?? AuthenticationDto.NullObject;

            _logger.InfoFormat("Analyzing request of type: {0}", request.GetType().Name);
            System.Text.StringBuilder stb = new System.Text.StringBuilder();

            stb.AppendFormat("MessageType: {0}, ", request.MessageType);

            _request = request;
            // Creating an empty BaseInfo here lets the rest of the constructor and later methods
            // such as ConvertDateTimeFromUserTimeZoneToUTC read BaseInfo without a null check.
            if (_request.BaseInfo == null)
                _request.BaseInfo = new RequestBaseInfo();

            // Outside SaaS mode, or when no id is sent, the id becomes "none"; in SaaS mode it is
            // lower-cased, so "AcmeCorp" becomes "acmecorp" and ids match regardless of case.
            if (!CustomerMapper.SaasMode || string.IsNullOrWhiteSpace(request.BaseInfo.CustomerId))
                request.BaseInfo.CustomerId = "none";
            else
                request.BaseInfo.CustomerId = request.BaseInfo.CustomerId.ToLower();

            // Taken after normalization, so CustomerName starts as "none" or a lower-case id; the
            // setter lets callers change it later.
            this.CustomerName = request.BaseInfo.CustomerId;

            _requestHeader = new BravaTia.Shared.VO.RequestHeader();

            // A blank or missing decimal separator falls back to the invariant culture's ".".
            if (request.BaseInfo.UserLocalSettings != null && !string.IsNullOrWhiteSpace(_request.BaseInfo.UserLocalSettings.DecimalSeparator))
                _requestHeader.DecimalSeparator = _request.BaseInfo.UserLocalSettings.DecimalSeparator;
            else
                _requestHeader.DecimalSeparator = System.Globalization.NumberFormatInfo.InvariantInfo.NumberDecimalSeparator;

            stb.AppendFormat("DecimalSeparator: {0}, ", _requestHeader.DecimalSeparator);

            // A blank or missing thousands separator falls back to the invariant culture's ",".
            if (request.BaseInfo.UserLocalSettings != null && !string.IsNullOrWhiteSpace(_request.BaseInfo.UserLocalSettings.ThousandsSeparator))
                _requestHeader.ThousandsSeparator = _request.BaseInfo.UserLocalSettings.ThousandsSeparator;
            else
                _requestHeader.ThousandsSeparator = System.Globalization.NumberFormatInfo.InvariantInfo.NumberGroupSeparator;

            stb.AppendFormat("ThousandsSeparator: {0}, ", _requestHeader.ThousandsSeparator);


            // A blank or missing time format falls back to a 24-hour ISO-like pattern with
            // seconds.
            if (request.BaseInfo.UserLocalSettings != null && !string.IsNullOrWhiteSpace(_request.BaseInfo.UserLocalSettings.TimeFormat))
                _requestHeader.TimeFormat = _request.BaseInfo.UserLocalSettings.TimeFormat;
            else
                _requestHeader.TimeFormat = "yyyy-MM-dd HH:mm:ss";

            stb.AppendFormat("TimeFormat: {0}, ", _requestHeader.TimeFormat);


            // Only the header gets this name; ConvertDateTimeFromUserTimeZoneToUTC uses
            // UserLocalSettings.TimeZoneData instead, not this string.
            if (request.BaseInfo.UserLocalSettings != null && !string.IsNullOrWhiteSpace(_request.BaseInfo.UserLocalSettings.TimezoneStandardName))
                _requestHeader.TimezoneStandardName = _request.BaseInfo.UserLocalSettings.TimezoneStandardName;
            else
                _requestHeader.TimezoneStandardName = "UTC";

            stb.AppendFormat("TimezoneStandardName: {0}, ", _requestHeader.TimezoneStandardName);


            // Export is signalled to the rest of the code through XslFormat "csv", which IsExport
            // checks. Paging of -1/-1 is set only when the client sent no paging; any paging that
            // was sent is kept as is.
            if (request.BaseInfo.IsExport)
            {
                _requestHeader.XslFormat = "csv";
                if (request.BaseInfo.PagingData == null)
                    request.BaseInfo.PagingData = new PagingData { NumOfRecord = -1, StartRecord = -1 };
            }

            stb.AppendFormat("IsExport: {0}, ", request.BaseInfo.IsExport);

            // The session and paging blocks below only add to the log text; they change nothing in
            // the request.
            if (request.BaseInfo.SessionData != null)
            {
                if (request.BaseInfo.SessionData.SessionID != null)
                    stb.AppendFormat("SessionID: {0}, ", request.BaseInfo.SessionData.SessionID);

                stb.AppendFormat("Refresh: {0}, ", request.BaseInfo.SessionData.Refresh);
            }

            if (request.BaseInfo.PagingData != null)
            {
                stb.AppendFormat("StartRecord: {0}, ", request.BaseInfo.PagingData.StartRecord);
                stb.AppendFormat("NumOfRecord: {0}, ", request.BaseInfo.PagingData.NumOfRecord);

                if (request.BaseInfo.PagingData.Direction != null)
                    stb.AppendFormat("Direction: {0}, ", request.BaseInfo.PagingData.Direction);

                if (request.BaseInfo.PagingData.Sort != null && request.BaseInfo.PagingData.Sort.Count > 0)
                {
                    stb.AppendFormat("Sort: ");
                    foreach (var sort in request.BaseInfo.PagingData.Sort)
                    {
                        stb.AppendFormat("{0}, ", sort);
                    }
                }

                if (request.BaseInfo.PagingData.Search != null)
                    stb.AppendFormat("Search: {0}, ", request.BaseInfo.PagingData.Search);
            }

            // Writes everything gathered above as one log line, each value followed by ", ".
            _logger.InfoFormat("Request parameters: {0}", stb.ToString());
        }

        public BaseRequest Request
        {
            get { return _request; }
        }
        public RequestHeader ReqHeader { get { return _requestHeader; } }
        public string CustomerName { get; set; }
        public SharedEnums.MessageTypes TypeOfMessage { get { return _request.MessageType; } }

        public AuthenticationDto Authentication { get; private set; }

        #region Session
        /// <summary>
        /// Returns null when the request has no session data. Otherwise it returns the request's
        /// own SessionRefresh after trimming its SessionID in place, so the trimmed id is also what
        /// later readers of the request see. The logger argument is not used.
        /// </summary>
        public SessionRefresh GetSession(log4net.ILog logger)
        {
            SessionRefresh sessionData = null;
            if (Request != null && Request.BaseInfo != null && Request.BaseInfo.SessionData != null)
            {
                sessionData = Request.BaseInfo.SessionData;
                if (sessionData.SessionID != null)
                {
                    sessionData.SessionID = sessionData.SessionID.Trim();
                }
            }

            return sessionData;
        }
        #endregion

        /// <summary>
        /// Casting to BaseRequest cannot fail for the non-null stored request, so this only hands
        /// back the request itself.
        /// </summary>
        public BaseRequest GetAlertsRulesRequest()
        {
            return ConvertRequestByType<BaseRequest>();
        }

        public AlertRuleRequest GetAlertRuleRequest()
        {
            return ConvertRequestByType<AlertRuleRequest>();
        }

        public AlertRuleComponentsRequest GetAlertRuleComponentsRequest()
        {
            return ConvertRequestByType<AlertRuleComponentsRequest>();
        }

        internal UpdateAlertRuleComponentsDataRequest GetUpdateAlertRuleConditionsRequest()
        {
            return ConvertRequestByType<UpdateAlertRuleComponentsDataRequest>();
        }

        /// <summary>
        /// Flattens the email and SMS settings into name/value rows under fixed config names. A
        /// section that is absent adds no rows, so an empty list means neither section was sent.
        /// </summary>
        internal List<SettingConfigResponse> GetUpdateEmailSMSSettingsRequest()
        {
            List<SettingConfigResponse> listVals = new List<SettingConfigResponse>();
            UpdateEmailSMSSettingsDataRequest req = ConvertRequestByType<UpdateEmailSMSSettingsDataRequest>();

            if (req != null)
            {
                if (req.EmailSettings != null)
                {

                    listVals.Add(new SettingConfigResponse { ConfigName = "email_server", ConfigVal = req.EmailSettings.EmailSmtpHost });
                    // A null port is stored as an empty string rather than null.
                    listVals.Add(new SettingConfigResponse { ConfigName = "email_port", ConfigVal = req.EmailSettings.EmailSmtpPort == null ? "" : req.EmailSettings.EmailSmtpPort.ToString() });
                    listVals.Add(new SettingConfigResponse { ConfigName = "email_useSSL", ConfigVal = req.EmailSettings.EmailEnableSSL.ToString() });

                    listVals.Add(new SettingConfigResponse { ConfigName = "email_user", ConfigVal = req.EmailSettings.EmailUsername });
                    listVals.Add(new SettingConfigResponse { ConfigName = "email_password", ConfigVal = req.EmailSettings.EmailPwd });

                    listVals.Add(new SettingConfigResponse { ConfigName = "email_from", ConfigVal = req.EmailSettings.EmailSendingAddress });
                    listVals.Add(new SettingConfigResponse { ConfigName = "email_recipient", ConfigVal = req.EmailSettings.NotificationRecipientAddress });
                }

                if (req.SMSSettings != null)
                {
                    listVals.Add(new SettingConfigResponse { ConfigName = "sms_server_url", ConfigVal = req.SMSSettings.SmsServerUrl });
                    listVals.Add(new SettingConfigResponse { ConfigName = "sms_username", ConfigVal = req.SMSSettings.SmsUsername });
                    listVals.Add(new SettingConfigResponse { ConfigName = "sms_pwd", ConfigVal = req.SMSSettings.SmsPwd });
                    listVals.Add(new SettingConfigResponse { ConfigName = "sms_clickatell_api_id", ConfigVal = req.SMSSettings.SmsClickatellApiId });
                    listVals.Add(new SettingConfigResponse { ConfigName = "sms_use_unicode", ConfigVal = req.SMSSettings.SmsUseUnicode });
                }
            }

            return listVals;
        }

        internal EmailSettingsRequest GetTestEmaiSettingsRequest()
        {
            return ConvertRequestByType<EmailSettingsRequest>();
        }

        internal UpdateEmailNotificationsSettingsRequest GetUpdateEmailNotificationsSettingsRequest()
        {
            return ConvertRequestByType<UpdateEmailNotificationsSettingsRequest>();
        }

        internal BaseRequest GetEmailNotificationsSettingsRequest()
        {
            return ConvertRequestByType<BaseRequest>();
        }

        internal TestSmsSettingsRequest GetTestSMSSettingsRequest()
        {
            return ConvertRequestByType<TestSmsSettingsRequest>();
        }

        internal AlertDescriptionRequest GetAlertDescriptionRequest()
        {
            return ConvertRequestByType<AlertDescriptionRequest>();
        }

        /// <summary>
        /// Produces two rows, track_true_denials_only and denial_usage_tolerance_interval, each
        /// value turned into text with ToString.
        /// </summary>
        internal List<SettingConfigResponse> AnalyzeUpdateDenialsSettingsRequest()
        {
            List<SettingConfigResponse> listVals = new List<SettingConfigResponse>();
            DenialsSettingsRequest req = ConvertRequestByType<DenialsSettingsRequest>();

            if (req != null)
            {
                listVals.Add(new SettingConfigResponse { ConfigName = "track_true_denials_only", ConfigVal = req.TrackTrueDenialsOnly.ToString() });
                listVals.Add(new SettingConfigResponse { ConfigName = "denial_usage_tolerance_interval", ConfigVal = req.LicenseConsumptionToleranceInterval.ToString() });
            }

            return listVals;
        }

        /// <summary>
        /// Returns null, not an empty list, when no excluded denials were sent. Each entry is
        /// copied into a new ExcludeDenial with only its server id, error message and major error.
        /// </summary>
        internal IList<ExcludeDenial> AnalyzeUpdateExcludedDenialsRequest()
        {
            IList<ExcludeDenial> listDenials = null;
            ExcludedDenialsRequest req = ConvertRequestByType<ExcludedDenialsRequest>();

            if (req != null && req.ExcludedDenials != null)
            {
                listDenials = req.ExcludedDenials.Select(d => new ExcludeDenial { LicenseServerID = d.LicenseServerID, DenialErrorMsg = d.DenialErrorMsg, DenialMajorErr = d.DenialMajorErr }).ToList();
            }

            return listDenials;
        }

        /// <summary>
        /// The UTC bounds are set only for times that are present and initialized; otherwise
        /// StartTimeUTC and EndTimeUTC keep whatever the request already held. This casts first, so
        /// a wrong request type throws before any conversion.
        /// </summary>
        public DenialsRequest GetDenialsRequest()
        {
            DenialsRequest req = ConvertRequestByType<DenialsRequest>();

            if (req.StartTime != null && req.StartTime.IsInitialized)
                req.StartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(req.StartTime);

            if (req.EndTime != null && req.EndTime.IsInitialized)
                req.EndTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(req.EndTime);

            return req;
        }

        public DenialSeriesRequest GetDenialSeriesRequest()
        {
            return ConvertRequestByType<DenialSeriesRequest>();
        }

        /// <summary>
        /// Same UTC handling as GetDenialsRequest, applied to a chart request.
        /// </summary>
        public DenialChartRequest GetDenialsChartRequest()
        {
            DenialChartRequest req = ConvertRequestByType<DenialChartRequest>();

            if (req.StartTime != null && req.StartTime.IsInitialized)
                req.StartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(req.StartTime);

            if (req.EndTime != null && req.EndTime.IsInitialized)
                req.EndTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(req.EndTime);

            return req;
        }

        public GroupDetailsRequest GetGroupDetailsRequest()
        {
            return ConvertRequestByType<GroupDetailsRequest>();
        }

        internal OptFileFeatureValidKeywordsRequest GetOptFileFeatureValidKeywordsRequest()
        {
            return ConvertRequestByType<OptFileFeatureValidKeywordsRequest>();
        }

        internal OptFileContentRequest GetOptFileContentRequest()
        {
            return ConvertRequestByType<OptFileContentRequest>();
        }

        /// <summary>
        /// Both bounds are converted with no null check. A missing time goes through the
        /// SlimDateTime overload, which yields default(DateTime) instead of throwing.
        /// </summary>
        public ProjectsListRequest GetProjectsListRequest()
        {
            ProjectsListRequest req = ConvertRequestByType<ProjectsListRequest>();
            //Converting lower limit to UTC
            req.StartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(req.StartTime);

            req.EndTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(req.EndTime);

            return req;
        }

        /// <summary>
        /// Converts any bound that is present. Unlike the denial getters it does not check
        /// IsInitialized.
        /// </summary>
        public LicenseUsageReportRequest GetLicenseUsageRequest()
        {
            LicenseUsageReportRequest req = ConvertRequestByType<LicenseUsageReportRequest>();

            if (req.StartTime != null)
            {
                //Converting lower limit to UTC
                req.StartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(req.StartTime);
            }

            if (req.EndTime != null)
            {
                //Converting upper limit to UTC
                req.EndTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(req.EndTime);
            }

            return req;
        }

        /// <summary>
        /// Same bound conversion as GetLicenseUsageRequest, applied to NNU usage requests.
        /// </summary>
        public GetNNUUsageRequest GetNNUUsageRequest()
        {
            GetNNUUsageRequest req = ConvertRequestByType<GetNNUUsageRequest>();

            if (req.StartTime != null)
            {
                //Converting lower limit to UTC
                req.StartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(req.StartTime);
            }

            if (req.EndTime != null)
            {
                //Converting upper limit to UTC
                req.EndTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(req.EndTime);
            }

            return req;
        }

        public UsersForPageRequest GetUsersForPage()
        {
            return ConvertRequestByType<UsersForPageRequest>();
        }

        public UserDetailsRequest GetUserDetailsRequest()
        {            
            return ConvertRequestByType<UserDetailsRequest>();
        }

        /// <summary>
        /// Uses the user's TimeZoneData when there is one. Otherwise ConvertTimeToUtc(dt) takes
        /// Unspecified and Local values as server-local time and returns Utc values unchanged.
        /// ConvertTimeToUtc with a zone throws for a Local-kind value when the zone is not local,
        /// or for a time that does not exist in that zone, which sends it to the catch.
        /// </summary>
        public DateTime ConvertDateTimeFromUserTimeZoneToUTC(DateTime dt)
        {
            try
            {
                if (_request.BaseInfo.UserLocalSettings != null && _request.BaseInfo.UserLocalSettings.TimeZoneData != null)
                {                    
                    return TimeZoneInfo.ConvertTimeToUtc(dt, _request.BaseInfo.UserLocalSettings.TimeZoneData);
                }
                else
                {                 
                    return TimeZoneInfo.ConvertTimeToUtc(dt);
                }                
            }
            catch
            {
                // On a failed conversion it logs a warning and retries with the server's local
                // zone, so callers get a result rather than an exception.
                _logger.WarnFormat("The timezone in request is invalid: {0}, using local timezone instead", _request.BaseInfo.UserLocalSettings.TimeZoneData.StandardName ?? String.Empty);
                return TimeZoneInfo.ConvertTimeToUtc(dt);
            }
        }

        /// <summary>
        /// A null SlimDateTime gives default(DateTime), which is DateTime.MinValue; otherwise its
        /// DateTime goes through the zone conversion above.
        /// </summary>
        public DateTime ConvertDateTimeFromUserTimeZoneToUTC(SlimDateTime sdt)
        {
            DateTime converted_time = new DateTime();
            if (sdt != null)
            {
                converted_time = ConvertDateTimeFromUserTimeZoneToUTC(sdt.DateTime);
            }
            return converted_time;
        }
        /// <summary>
        /// Generic entry point for request types that have no dedicated getter; it throws
        /// MismatchInRequestTypeException on a type mismatch.
        /// </summary>
        public TRequest GetRequest<TRequest>() where TRequest : BaseRequest
        {
            return ConvertRequestByType<TRequest>();
        }

        /// <summary>
        /// A missing old session id is returned as the string "0", never null.
        /// </summary>
        public string GetOldLoginSessionIDFormSettings()
        {
            LoginFormSettingsRequest r = ConvertRequestByType<LoginFormSettingsRequest>();
            return r.OldSessionID ?? "0";
        }

        public UserAuthenticationRequest GetUserAuthenticationRequest()
        {
            return ConvertRequestByType<UserAuthenticationRequest>();
        }

        public ChangePasswordRequest GetChangePasswordRequest()
        {
            return ConvertRequestByType<ChangePasswordRequest>();
        }

        public UpdateDefaultTimeZoneSettingRequest GetUpdateDefaultTimeZoneSettingRequest()
        {
            return ConvertRequestByType<UpdateDefaultTimeZoneSettingRequest>();
        }

        public CheckVerificationCodeRequest GetCheckVerificationCodeRequest()
        {
            return ConvertRequestByType<CheckVerificationCodeRequest>();
        }

        public UpdateSecuritySettingsRequest GetUpdateSecuritySettingsRequest()
        {
            return ConvertRequestByType<UpdateSecuritySettingsRequest>();
        }

        public AddUserEmailRequest GetAddUserEmailRequest()
        {
            return ConvertRequestByType<AddUserEmailRequest>();
        }

        public SendSupportSummaryReportRequest GetSendSupportSummaryReportRequest()
        {
            return ConvertRequestByType<SendSupportSummaryReportRequest>();
        }

        public IsUserInAdminRoleRequest GetIsUserInAdminRole()
        {
            return ConvertRequestByType<IsUserInAdminRoleRequest>();
        }

        public SetAdminRequest GetSetAdminRequest()
        {
            return ConvertRequestByType<SetAdminRequest>();
        }

        public SetLoggerConfigFileRequest SetLoggerConfigFile()
        {
            return ConvertRequestByType<SetLoggerConfigFileRequest>();
        }

        public ImportUsersRequest GetImportUsersRequest()
        {
            return ConvertRequestByType<ImportUsersRequest>();
        }

        public ResetPasswordRequest GetResetPasswordRequest()
        {
            return ConvertRequestByType<ResetPasswordRequest>();
        }

        public LicenseInfoRequest GetLicenseInfo2Request()
        {
            return ConvertRequestByType<LicenseInfoRequest>();
        }

        public CurrentlyConsumedLicensesRequest GetCCLRequest()
        {
            return ConvertRequestByType<CurrentlyConsumedLicensesRequest>();
        }

        public PackageLicensesRequest GetPackageLicensesRequest()
        {
            PackageLicensesRequest req = ConvertRequestByType<PackageLicensesRequest>();
            // A package id of 0 is changed to -1 before the request is used.
            if (req.PackageID == 0) req.PackageID = -1;

            return req;
        }

        /// <summary>
        /// Leaves the range open when no bounds are sent: an unset EndTimeUTC becomes
        /// DateTime.MaxValue, and any bound that is present replaces its default with the converted
        /// user time.
        /// </summary>
        public UserUsageRequest GetUserUsageRequest()
        {
            UserUsageRequest sr = ConvertRequestByType<UserUsageRequest>();

            // The StartTimeUTC and EndTimeUTC defaults set here are replaced by the conversions
            // below only when StartTime or EndTime is supplied.
            if (sr.StartTimeUTC == DateTime.MinValue)
                sr.StartTimeUTC = DateTime.MinValue;

            // DateTime.MinValue is what an unset DateTime holds, so for example a request with no
            // EndTime ends up covering everything up to DateTime.MaxValue.
            if (sr.EndTimeUTC == DateTime.MinValue)
                sr.EndTimeUTC = DateTime.MaxValue;

            //Converting time to UTC
            if (sr.StartTime != null)
                sr.StartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(sr.StartTime);
            if (sr.EndTime != null)
                sr.EndTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(sr.EndTime);

            return sr;
        }

        /// <summary>
        /// ExpiresBefore is converted only when present and initialized. A value at exactly
        /// midnight is treated as a date alone and moved to 23:59:59 of that day, so licenses
        /// expiring any time on that date fall before the bound.
        /// </summary>
        public LicensesProcurementRequest GetLicensesProcurementRequest()
        {
            LicensesProcurementRequest sr = ConvertRequestByType<LicensesProcurementRequest>();

            if (sr.ExpiresBefore != null && sr.ExpiresBefore.IsInitialized)
            {
                // For example, a day at 00:00:00 becomes that day at 23:59:59 before the UTC
                // conversion. Any other time, even 00:00:01, is left unchanged.
                if (sr.ExpiresBefore.Hour == 0
                    && sr.ExpiresBefore.Minute == 0
                    && sr.ExpiresBefore.Second == 0)
                {
                    sr.ExpiresBefore.Hour = 23;
                    sr.ExpiresBefore.Minute = 59;
                    sr.ExpiresBefore.Second = 59;
                }
                sr.ExpiresBeforeUTC = ConvertDateTimeFromUserTimeZoneToUTC(sr.ExpiresBefore);
            }

            return sr;
        }

        /// <summary>
        /// Accepts a plain request too: on a type mismatch it builds a new GetLicenseServersRequest
        /// that carries over only the SaaS token, message type and base info, so the other fields
        /// keep their default values.
        /// </summary>
        public GetLicenseServersRequest GetLicenseServersRequest()
        {
            try
            {
                return ConvertRequestByType<GetLicenseServersRequest>();
            }
            catch (MismatchInRequestTypeException)
            {
                // This cast cannot fail, because the stored request is always a non-null
                // BaseRequest.
                var req = ConvertRequestByType<BaseRequest>();
                return new GetLicenseServersRequest()
                {
                    SaasToken = req.SaasToken,
                    MessageType = req.MessageType,
                    BaseInfo = req.BaseInfo
                };
            }
        }

        /// <summary>
        /// Returns the request's own Features list, which may be null, rather than a copy.
        /// </summary>
        public List<SelectedStatisticsRequest> GetFeatureUsageStatisticsRequestDetails()
        {
            return ConvertRequestByType<FeatureUsageStatusRequest>().Features;
        }

        /// <summary>
        /// Trims the feature name, process name and description of each process feature in place;
        /// null or empty values are left as they are.
        /// </summary>
        public UnmanagedProcessVendorRequest GetAddUnlicensedVendorRequest()
        {
            UnmanagedProcessVendorRequest req = ConvertRequestByType<UnmanagedProcessVendorRequest>();

            if (req.ProcessFeatures != null && req.ProcessFeatures.Count > 0)
            {
                foreach (UnmanagedProcessFeature upf in req.ProcessFeatures)
                {
                    if (!string.IsNullOrEmpty(upf.FeatureName))
                    {
                        upf.FeatureName = upf.FeatureName.Trim();
                    }
                    if (!string.IsNullOrEmpty(upf.ProcName))
                    {
                        upf.ProcName = upf.ProcName.Trim();
                    }
                    if (!string.IsNullOrEmpty(upf.ProcDesc))
                    {
                        upf.ProcDesc = upf.ProcDesc.Trim();
                    }
                }
            }

            return req;
        }
        public GetUnmanagedVendorRequest GetUnlicensedVendorRequest()
        {
            return ConvertRequestByType<GetUnmanagedVendorRequest>();
        }

        /// <summary>
        /// Uses the same request type as GetAddUnlicensedVendorRequest but does no trimming.
        /// </summary>
        public UnmanagedProcessVendorRequest GetDeleteVendorsProcessRequest()
        {
            return ConvertRequestByType<UnmanagedProcessVendorRequest>();
        }

        /// <summary>
        /// True only when the constructor saw BaseInfo.IsExport and set XslFormat to "csv".
        /// </summary>
        public bool IsExport
        {
            get { return this.ReqHeader.XslFormat == "csv"; }
        }

        /// <summary>
        /// Dates become whole-day bounds, start of day and end of day, with no time zone
        /// conversion, unlike the UTC getters.
        /// </summary>
        public TokenFlexUsageRequest GetTokenFlexUsageRequest()
        {
            TokenFlexUsageRequest req = ConvertRequestByType<TokenFlexUsageRequest>();
            if (req.StartDate != null)
            {
                req.StartDateInvariant = req.StartDate.StartOfDayDateTime;
            }
            if (req.EndDate != null)
            {
                req.EndDateInvariant = req.EndDate.EndOfDayDateTime;
            }
            return req;
        }

        /// <summary>
        /// Applies the same whole-day bounds as GetTokenFlexUsageRequest to double-consumption
        /// requests.
        /// </summary>
        public TokenFlexDoubleConsumptionRequest GetTokenFlexDoubleConsumptionRequest()
        {
            TokenFlexDoubleConsumptionRequest req = ConvertRequestByType<TokenFlexDoubleConsumptionRequest>();
            if (req.StartDate != null)
            {
                req.StartDateInvariant = req.StartDate.StartOfDayDateTime;
            }
            if (req.EndDate != null)
            {
                req.EndDateInvariant = req.EndDate.EndOfDayDateTime;
            }
            return req;
        }

        /// <summary>
        /// Every typed getter goes through here. The `as` cast returns the stored object itself
        /// when it has the wanted type and throws MismatchInRequestTypeException with the wanted
        /// type otherwise, so no getter gets null back from it.
        /// </summary>
        private TRequest ConvertRequestByType<TRequest>() where TRequest : BaseRequest
        {
            TRequest res = _request as TRequest;
            if (res == null)
            {
                throw new MismatchInRequestTypeException(typeof(TRequest));
            }
            return res;
        }
    }
}
