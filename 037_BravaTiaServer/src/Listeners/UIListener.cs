/*
 * Turns each XML request from a client into a response: it parses the message, refuses request
 * types that need encryption when the message came in unencrypted, checks the login session and
 * sender IP, and then routes the request. Requests in pdf format go to PerformStreamRequest, which
 * returns a whole ResponseToRequest, and all others go to PerformRequest, which returns an XML
 * string. PerformRequest first applies license gates and then switches on the message type to call
 * RequestProcessor, SyncManager or a license-manager handler. The listener's port and SSL flag
 * come from the "none" customer's configuration when Start runs. The deniedServersIds field is
 * shared by every call on one instance.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using log4net;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.LDAP;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Utils;
using BravaTia.Server.VO.BrokerMessages;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using BravaTia.LicenseManager.MitaRex.Enums;

namespace BravaTia.Server.Listeners
{
    /// <summary>
    /// Listener whose per-request work is done in AnalyzeMessage. The fields it reads but does not
    /// declare (_port, _useSSL, _useACL, _logger, _maxNumberOfConsumerThreads and the version
    /// flags) are inherited from ListenerBase, because this class is not partial and declares only
    /// deniedServersIds.
    /// </summary>
    internal class UIListener : ListenerBase
    {
        /// <summary>
        /// Server ids computed by ServerTools.GetDenyServersList from the session, the ACL flag and
        /// the customer, then passed to the processor that serves the request. It is an instance
        /// field rather than a local, but every case that reads it assigns it on the line before.
        /// No case depends on a value left over from an earlier request.
        /// </summary>
        private List<int> deniedServersIds;

        /// <summary>
        /// Reads the listener settings and then starts the base listener. The three fields are
        /// assigned before base.Start, so they already hold these values when the base starts.
        /// </summary>
        public override void Start()
        {
            // Both settings come from the "none" entry of CustomerMapper.Map, not from any
            // per-request customer. A missing ui_listener_port key gives -1. A missing
            // ui_listener_secure key gives false, so the listener runs without SSL unless the key
            // is set.
            _port = CustomerMapper.Map["none"].Config.GetInt("ui_listener_port", -1);
            _useSSL = CustomerMapper.Map["none"].Config.GetBool("ui_listener_secure", false);
            // Fixed at 10 here and not read from configuration, unlike the port and SSL flag
            // above.
            _maxNumberOfConsumerThreads = 10;

            base.Start();
        }

        /// <summary>
        /// Builds the response for one raw message. Every outcome is put on the same
        /// ResponseToRequest: an encryption refusal, a session failure, the dispatched result, or a
        /// caught exception. Failures are turned into XMLBuilder error messages, so the response
        /// carries the error text rather than an exception. messageWasEnctypted is used only for
        /// the encryption gate, and authentication is passed straight into XmlAnalyzer.
        /// </summary>
        public override ResponseToRequest AnalyzeMessage(string message, string senderIP, string customerName, bool messageWasEnctypted, AuthenticationDto authentication)
        {
            var response = new ResponseToRequest();

            try
            {
                // Parses the message together with the customer name and authentication data. If
                // parsing throws, no check below runs, and the catch block returns a generic
                // "Server Error" message.
                XmlAnalyzer analyzer = new XmlAnalyzer(message, customerName, authentication);

                // Set before any check, so the encryption refusal and the session-failure response
                // both keep the header's file name. On the pdf path the whole object is replaced
                // by PerformStreamRequest's result, so this value is not carried over there.
                response.OutputFileName = analyzer.ReqHeader.FileName;

                // This gate runs before the session check. An unencrypted message of a type that
                // needs encryption is therefore refused without looking up any session, and the
                // sender IP appears only in the log, not in the response.
                if (RequestRequiersEncryption(analyzer.TypeOfMessage) && !messageWasEnctypted)
                {
                    _logger.Error(string.Format("Unpermitted request: {0} was sent from this IP: {1}", analyzer.TypeOfMessage, senderIP));
                    response.ResponseString = XMLBuilder.BuildErrorMessage("Failed to analyze message: Unpermitted request was sent");
                }
                else
                {
                    LoginSession session;
                    // Looks up the session for the request and sender IP, honouring _useACL. The
                    // session found here is the one passed on to both PerformStreamRequest and
                    // PerformRequest. Any failed check yields the "Session does not exist or
                    // expired" message below instead of a dispatch.
                    if (ACLSessionHelper.CheckSessionAndIP(analyzer, senderIP, _useACL, _logger, out session))
                    {
                        // Lower-casing makes the format check case-insensitive: "PDF" or "Pdf"
                        // both become "pdf" and take the stream path. A null XslFormat would throw
                        // here and end in the catch block's "Server Error".
                        string format = analyzer.ReqHeader.XslFormat.ToLower();
                        if (format == "pdf")
                        {
                            // Replaces the response object entirely, so only what
                            // PerformStreamRequest returns, plus the Format set below, reaches the
                            // caller.
                            response = PerformStreamRequest(analyzer, senderIP, session);
                        }
                        else
                        {
                            // Every format other than pdf, including an empty one, goes here. Only
                            // the string part of the response is filled in.
                            response.ResponseString = PerformRequest(analyzer, senderIP, customerName, session);
                        }
                    }
                    else
                    {
                        response.ResponseString = XMLBuilder.BuildErrorMessage("Session does not exist or expired. Please login");
                    }
                }
                // Copies the header's format as sent, not lower-cased. It runs after all three
                // branches: encryption refusal, session failure and dispatch. It is skipped only
                // when an exception is thrown earlier, and in that case Format stays at its
                // default.
                response.Format = analyzer.ReqHeader.XslFormat;
            }
            catch (Exception e)
            {
                // Catches anything thrown during parsing, the session check or dispatch, including
                // exceptions from RequestProcessor. The client gets only "Server Error", while the
                // full exception goes to the log.
                response.ResponseString = XMLBuilder.BuildErrorMessage("Server Error");
                _logger.Error("Server Error", e);
            }
            return response;
        }

        /// <summary>
        /// Returns a predicate that the base evaluates per HttpListenerRequest. Windows
        /// authentication is required only when trusted authentication is enabled in the "none"
        /// configuration and the client supports it. Because &amp;&amp; short-circuits,
        /// IsClientSupportAuthentication is not called at all when trusted authentication is off.
        /// </summary>
        protected override Func<HttpListenerRequest, bool> RequireWindowsAuthentication
        {
            get { return (r) => CustomerMapper.Map["none"].Config.EnabledTrustedAuthentication() && IsClientSupportAuthentication(r); }
        }


        /// <summary>
        /// Stream path for pdf-format requests. senderIP and session are accepted but not used in
        /// this body.
        /// </summary>
        private ResponseToRequest PerformStreamRequest(XmlAnalyzer analyzer, string senderIP, LoginSession session)
        {
            ResponseToRequest result = new ResponseToRequest();

            MessageTypes reqType = analyzer.TypeOfMessage;
            // GET_PNG_REPORT_REQUEST is the only type handled here. Any other type sent with pdf
            // format gets back the empty ResponseToRequest created above, with no error text;
            // AnalyzeMessage then sets only its Format.
            if (reqType == MessageTypes.GET_PNG_REPORT_REQUEST)
            {
                result = RequestProcessor.GetAuditSummaryReportRequest(analyzer);
            }

            return result;
        }

        /// <summary>
        /// Applies two license gates and then dispatches on the message type, returning the
        /// handler's XML as a string. The first gate rejects the request outright and returns an
        /// error carrying diagnostic fields. The second, ConfigurationOnly, lets through only six
        /// message types. Request types that pass both gates go to the switch, where most cases
        /// call one RequestProcessor method. Some cases first build the denied-server list or check
        /// a feature license (projects, option files or roles).
        /// </summary>
        public string PerformRequest(XmlAnalyzer analyzer, string senderIP, string custName, LoginSession session)
        {
            object responseString;

            // The license type is looked up by analyzer.CustomerName, while the licensed
            // operations on the next line are looked up by the custName parameter. The gate below
            // combines both values.
            BravaTiaLicenseTypes licenseType = BravaTiaLicensingManager.Instance(analyzer.CustomerName).BravaTiaLicenseType;
            LicensedUIOperations licensedUserUIOps = BravaTiaLicensingManager.Instance(custName).GetLicensedUIOperations();
            // Trace of the condition: None or Expired always block. UsersOveruse blocks only with
            // a Basic license, so Standard with UsersOveruse passes this gate. LiveMonitoringAbuse
            // blocks under any license type. ConfigurationOnly is not caught here and is handled
            // after this block.
            if (licensedUserUIOps == LicensedUIOperations.None || licensedUserUIOps == LicensedUIOperations.Expired ||
                ((licenseType == BravaTiaLicenseTypes.Basic && licensedUserUIOps == LicensedUIOperations.UsersOveruse) ||
                 licensedUserUIOps == LicensedUIOperations.LiveMonitoringAbuse))
            {
                // These are the defaults, used for any blocked combination that none of the
                // refinements below match. For example, LiveMonitoringAbuse with a Standard
                // license, or None with any type, keeps LICENSE_REQUIRED and the generic text.
                MessageErrorCodes errorCode = MessageErrorCodes.LICENSE_REQUIRED;
                string errMsg = "You are not licensed to perform this request or there was an error reading your license file.<br> Please contact BravaTia sales for help.";
                // Expired is reported as LICENSE_EXPIRED only for the Basic, LiveMonitoring,
                // Standard and AdHoc types. An expired license of any other type falls back to the
                // generic LICENSE_REQUIRED message.
                if ((licenseType == BravaTiaLicenseTypes.Basic ||
                    licenseType == BravaTiaLicenseTypes.LiveMonitoring ||
                    licenseType == BravaTiaLicenseTypes.Standard ||
                    licenseType == BravaTiaLicenseTypes.AdHoc) &&
                    licensedUserUIOps == LicensedUIOperations.Expired)
                {
                    errorCode = MessageErrorCodes.LICENSE_EXPIRED;
                    errMsg = "You are not licensed to perform this request because your license was expired.<br> Please contact BravaTia sales for help.";
                }
                else if (licenseType == BravaTiaLicenseTypes.Basic && licensedUserUIOps == LicensedUIOperations.UsersOveruse)
                {
                    // Reached only for Basic with UsersOveruse, the one license type whose overuse
                    // the outer gate blocks.
                    errorCode = MessageErrorCodes.LICENSE_USER_OVERUSE;
                    errMsg = "You are not licensed to perform this request because you have exceeded the licensed number of users.<br> Please contact BravaTia sales for help.";
                }
                else if (licenseType == BravaTiaLicenseTypes.LiveMonitoring && licensedUserUIOps == LicensedUIOperations.LiveMonitoringAbuse)
                {
                    // This reuses the overuse error code but with its own message text. The client
                    // therefore tells this case apart from Basic overuse by the text, not by the
                    // code.
                    errorCode = MessageErrorCodes.LICENSE_USER_OVERUSE;
                    errMsg = "LiveMonitoring license can not be enforced.<br> Please contact BravaTia sales for help.";
                }

                // These name/value pairs go into the error XML next to the message. The code is
                // sent as its integer value, for example "5" rather than the enum name, so clients
                // compare numbers.
                var extraFields = new List<Tuple<string, string>>();
                extraFields.Add(Tuple.Create("ERROR_CODE", ((int)errorCode).ToString()));
                extraFields.Add(Tuple.Create("HOSTNAME", Tools.GetHostName()));
                extraFields.Add(Tuple.Create("MAC", Tools.GetMacAddress()));
                extraFields.Add(Tuple.Create("SERVER_VERSION", Assembly.GetEntryAssembly().GetName().Version.ToString(2)));
                // LICENSE_TYPE is the enum member's name, such as "Basic". MASTERID is read from
                // the same per-customer licensing instance.
                extraFields.Add(Tuple.Create("LICENSE_TYPE", BravaTiaLicensingManager.Instance(analyzer.CustomerName).BravaTiaLicenseType.ToString()));
                extraFields.Add(Tuple.Create("MASTERID", BravaTiaLicensingManager.Instance(analyzer.CustomerName).MasterId));

                responseString = XMLBuilder.BuildErrorMessage(errMsg, extraFields);
                _logger.Error(analyzer.TypeOfMessage + ": " + errMsg);
                // Returns before the switch, so a blocked license stops every message type,
                // including login and authentication.
                return (string)responseString;
            }

            // ConfigurationOnly does not reject everything. The error is built first and is
            // returned only for types outside the list below; listed types fall through to the
            // normal switch.
            if (licensedUserUIOps == LicensedUIOperations.ConfigurationOnly)
            {
                responseString = XMLBuilder.BuildErrorMessage("Number of configured ports exceeds number of licensed ports.<br> Please disable some ports or contact BravaTia sales for help.");
                // These six types still let a client load the login form settings, authenticate,
                // and read, export or update configuration while every other request is refused.
                var allowedMessages = new List<MessageTypes>
                {
                    MessageTypes.GET_LOGIN_FORM_SETTINGS_REQUEST,
                    MessageTypes.USER_AUTHENTICATE_REQUEST,
                    MessageTypes.GET_BASIC_CONFIG_REQUEST,
                    MessageTypes.GET_EXPORT_CONFIGURATION_REQUEST,
                    MessageTypes.UPDATE_BRAVATIA_CONFIG_REQUEST,
                    MessageTypes.UPDATE_ADVANCED_CONFIG_REQUEST
                };

                // Contains is a linear search over six items; any type not in the list returns the
                // port-count error and never reaches the switch.
                if (!allowedMessages.Contains(analyzer.TypeOfMessage))
                    return (string)responseString;
            }

            // Each case assigns responseString once and breaks. Types with no case end in the
            // default branch. Cases that pass deniedServersIds always refresh it from the current
            // session first. Feature-gated cases return a licensing error string instead of
            // calling the processor when the feature is not licensed.
            switch (analyzer.TypeOfMessage)
            {
                case MessageTypes.GET_LOGIN_FORM_SETTINGS_REQUEST:
                    // Starting/Finished debug pairs wrap only a few handlers. If the processor
                    // throws, the Finished line never appears, so an unmatched Starting line in
                    // the log shows which step failed.
                    _logger.Debug("=========== Starting ProcessGetLoginFormSettings =============");
                    responseString = RequestProcessor.ProcessGetLoginFormSettings(analyzer, _useACL, senderIP);
                    _logger.Debug("=========== Finished ProcessGetLoginFormSettings =============");
                    break;
                case MessageTypes.USER_AUTHENTICATE_REQUEST:
                    _logger.Debug("=========== Starting ProcessUserAuthentication =============");
                    responseString = RequestProcessor.ProcessUserAuthentication(analyzer, senderIP);
                    _logger.Debug("=========== Finished ProcessUserAuthentication =============");
                    break;
                case MessageTypes.GET_ALL_PERMISSIONS_REQUEST:
                    _logger.Debug("=========== Starting GetAllPermissions =============");
                    responseString = RequestProcessor.ProcessGetAllPermissions(analyzer);
                    _logger.Debug("=========== Finished GetAllPermissions =============");
                    break;
                case MessageTypes.LICENSE_INFO_REQUEST:
                    // The denied-server list is rebuilt from this request's session and _useACL
                    // before the processor call, so the list matches the current user's
                    // permissions.
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessLicenseInfoRequest(analyzer, deniedServersIds);
                    break;
                case MessageTypes.LICENSE_INFO2_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessLicenseInfo2Request(analyzer, deniedServersIds);
                    break;
                case MessageTypes.PACKAGE_LICENSES_REQUEST:
                    responseString = RequestProcessor.ProcessPackageLicensesRequest(analyzer);
                    break;
                case MessageTypes.LICENSE_NOT_IN_USE_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    // _isLiveMonitoringVersion is an inherited flag, passed through unchanged to
                    // each processor that takes it.
                    responseString = RequestProcessor.ProcessLicenseNotInUseRequest(analyzer, _isLiveMonitoringVersion, deniedServersIds);
                    break;
                case MessageTypes.LICENSE_UTILIZATION_REQUEST:
                    responseString = RequestProcessor.ProcessLicenseUtilizationRequest(analyzer, _isLiveMonitoringVersion);
                    break;
                case MessageTypes.GET_LICENSE_PROCUREMENT_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessGetLicenseProcurement(analyzer, deniedServersIds);
                    break;
                case MessageTypes.ACTIVE_PRODUCTS_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessActiveProductsRequest(analyzer, deniedServersIds);
                    break;
                case MessageTypes.ACTIVE_PRODUCTS2_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessActiveProducts2Request(analyzer, deniedServersIds, _useACL, session);
                    break;
                case MessageTypes.REMOVE_LICENSE_REQUEST:
                    responseString = RequestProcessor.ProcessRemoveLicenseRequest(analyzer);
                    break;
                case MessageTypes.PRODUCT_LICENSES_REQUEST:
                    // These two types are accepted but produce an empty string, not an error. The
                    // caller's response then has an empty ResponseString.
                    responseString = "";
                    break;
                case MessageTypes.HOST_STATUS_REQUEST:
                    responseString = "";
                    break;
                case MessageTypes.WORKSTATIONS_STATUS3_REQUEST:
                    responseString = RequestProcessor.ProcessWorkstationsStatus3Request(analyzer, _isLiveMonitoringVersion);
                    break;
                case MessageTypes.GET_WORKSTATIONS_PERMISSIONS_REQUEST:
                    responseString = RequestProcessor.ProcessGetWorkstationsPermissions(analyzer);
                    break;
                case MessageTypes.STATISTICS2_REQUEST:
                    responseString = RequestProcessor.ProcessStatistics2Request(analyzer);
                    break;
                case MessageTypes.USERS_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessUsersListRequest(analyzer);
                    break;
                case MessageTypes.GROUPS_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessGroupsListRequest(analyzer);
                    break;
                case MessageTypes.PROJECTS_LIST_REQUEST:
                    // Project cases check IsProjectBillingLicensed on each request. When it is
                    // false the processor is not called, and the same fixed licensing message is
                    // returned.
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed)
                        responseString = RequestProcessor.ProcessProjectsListRequest(analyzer);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Project features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.PROJECT_LEVELS_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed)
                        responseString = RequestProcessor.ProcessProjectLevelsRequest(analyzer, _isLiveMonitoringVersion);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Project features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.ADD_PROJECT_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed)
                        responseString = RequestProcessor.ProcessAddProjectRequest(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Project features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.GET_PROJECT_USERS_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed)
                        responseString = RequestProcessor.ProcessGetProjectUsersRequest(analyzer);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Project features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.UPDATE_PROJECT_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed)
                        responseString = RequestProcessor.ProcessUpdateProjectRequest(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Project features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.DISABLE_PROJECT_REQUEST:
                // Enable and disable share one processor. It receives the analyzer, so it can read
                // the exact message type itself.
                case MessageTypes.ENABLE_PROJECT_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed)
                        responseString = RequestProcessor.ProcessEnableOrDisableProjectRequest(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Project features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.GET_PROJECT_DETAILS_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed)
                        responseString = RequestProcessor.ProcessGetProjectDetailsRequest(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Project features. Please contact BravaTia sales for help");
                    break;
                // This case and the next run without the project licensing check, even though they
                // sit among the project cases.
                case MessageTypes.GET_PRIORITYTYPE_REQUEST:
                    responseString = RequestProcessor.ProcessGetPriorityTypeRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_CREATED_BY_REQUEST:
                    responseString = RequestProcessor.ProcessGetCreatedInRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.DELETE_PROJECTS_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed)
                        responseString = RequestProcessor.ProcessDeleteProjectsRequest(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Project features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.DELETE_USER_FROM_PROJECT_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed)
                        responseString = RequestProcessor.ProcessDeleteUsersFromProject(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Project features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.ADD_USERS_TO_PROJECT_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed)
                        responseString = RequestProcessor.ProcessAddUsersToProject(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Project features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.GET_PROJECT_SETTINGS_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed)
                        responseString = RequestProcessor.ProcessGetProjectSettingConfiguration(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Project features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.UPDATE_PROJECT_SETTINGS_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed)
                        responseString = RequestProcessor.ProcessUpdateProjectSettingConfiguration(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Project features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.PRODUCTS_LIST2_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessProductsListRequest2(analyzer, deniedServersIds);
                    break;
                case MessageTypes.FEATURE_LIST_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessFeaturesListRequest(analyzer, deniedServersIds);
                    break;
                case MessageTypes.HIGHEST_USERS_USAGE2_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessUserUsage2Request(analyzer, _isLiveMonitoringVersion, deniedServersIds, _useACL, session);
                    break;
                case MessageTypes.GET_LICENSE_ACTIVITY_BY_GROUP_REQUEST:
                // Three message types share one processor and the same denied-server list. Telling
                // them apart is left to the processor through analyzer.TypeOfMessage.
                case MessageTypes.GET_FEATURE_DURATIONS_REQUEST:
                case MessageTypes.GET_WORKSTATION_DURATIONS_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessLicenseActivityByGroupRequest(analyzer, _isLiveMonitoringVersion, deniedServersIds, _useACL, session);
                    break;
                case MessageTypes.GET_LICENSE_ACTIVITY_GROUP_COLUMNS_REQUEST:
                    responseString = RequestProcessor.ProcessLicenseActivityGroupColumns(analyzer, _useACL, session);
                    break;
                case MessageTypes.HIGHEST_USERS_USAGE_BY_FEATURE_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessTotalLicenseUsageDurationRequest(analyzer, _isLiveMonitoringVersion, deniedServersIds);
                    break;
                case MessageTypes.GENERAL_INFO2_REQUEST:
                    // Passes the inherited _isLightVersion and _jalderenVer values through as they
                    // stand; they are not read anywhere else in this class.
                    responseString = RequestProcessor.ProcessGeneralInfo2Request(analyzer, _isLightVersion, _jalderenVer);
                    break;
                case MessageTypes.SERVERS_STATISTICS2_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessServersStatistics2Request(analyzer, session, _useACL, deniedServersIds);
                    break;
                case MessageTypes.WORKSTATIONS_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessWorkstationListRequest(analyzer);
                    break;
                case MessageTypes.WARNINGS_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessWarningListRequest(analyzer, _useACL);
                    break;
                case MessageTypes.PROCESSES_CLOSED_REQUEST:
                    responseString = RequestProcessor.ProcessClosedProcessesRequest(analyzer);
                    break;
                case MessageTypes.DENIALS_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessDenialsRequest(analyzer, _isLiveMonitoringVersion, deniedServersIds);
                    break;
                case MessageTypes.GET_DENIAL_SERIES_REQUEST:
                    responseString = RequestProcessor.ProcessDenialSeriesRequest(analyzer, _isLiveMonitoringVersion);
                    break;
                case MessageTypes.GET_DENIAL_MESSAGE_TYPE_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessDenialMessageTypeListRequest(analyzer, _isLightVersion);
                    break;
                case MessageTypes.GET_RECENT_LICENSE_DENIALS_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessRecentLicensesDenialsRequest(analyzer, _isLiveMonitoringVersion, deniedServersIds);
                    break;
                case MessageTypes.GET_LICENSE_SHOW_LIST_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessLicensesShowListRequest(analyzer, deniedServersIds);
                    break;
                case MessageTypes.UPDATE_LICENSE_SHOW_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateShowListRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.SERVERS_LIST_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessServersListRequest(analyzer, deniedServersIds);
                    break;
                case MessageTypes.VENDORS_LIST_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessVendorsListRequest(analyzer, deniedServersIds);
                    break;
                case MessageTypes.LMHOSTNAME_LIST_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessLmHostnameListRequest(analyzer, deniedServersIds);
                    break;
                case MessageTypes.GET_SYS_MESSAGES_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessAlertSystemMessagesRequest(analyzer, deniedServersIds);
                    break;
                case MessageTypes.GET_SYS_MESSAGES2_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessAlertSystemMessages2Request(analyzer, deniedServersIds, session, _useACL);
                    break;
                case MessageTypes.GROUP_LEVELS_REQUEST:
                    responseString = RequestProcessor.ProcessGroupLevelsRequest(analyzer, _isLiveMonitoringVersion);
                    break;
                case MessageTypes.FULL_USERS_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessFullUsersListRequest(analyzer);
                    break;
                case MessageTypes.ADD_USER_REQUEST:
                    responseString = RequestProcessor.ProcessAddUserRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_ADD_PAGE_INFORMATION_REQUEST:
                    responseString = RequestProcessor.ProcessAddUser2Request(analyzer, session, _useACL); 
                    break;
                case MessageTypes.GET_USER_DETAILS_REQUEST:
                    responseString = RequestProcessor.ProcessGetUserDetailsRequest(analyzer);
                    break;
                case MessageTypes.GET_USER_DETAILS2_REQUEST:
                    responseString = RequestProcessor.ProcessGetUserDetails2Request(analyzer);
                    break;
                case MessageTypes.UPDATE_USER_DETAILS2_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateUserDetails2Request(analyzer, session, _useACL);
                    break;
                case MessageTypes.ENABLE_DISABLE_USERS_REQUEST:
                    responseString = RequestProcessor.ProcessEnableOrDisableUsers(analyzer, session, _useACL);
                    break;
                case MessageTypes.ADD_GROUP2_REQUEST:
                    responseString = RequestProcessor.ProcessAddGroup2Request(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_GROUP_USERS_REQUEST:
                    responseString = RequestProcessor.ProcessGetGroupUsersRequest(analyzer);
                    break;
                case MessageTypes.GET_GROUP_DATA_REQUEST:
                    responseString = RequestProcessor.ProcessGetGroupDetailsRequest(analyzer);
                    break;
                case MessageTypes.UPDATE_GROUP_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateGroupRequest(analyzer);
                    break;
                case MessageTypes.UPDATE_USERS_PER_PROJECT_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateUsersPerProjectRequest(analyzer);
                    break;
                case MessageTypes.FULL_PERMISSIONS_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessFullPermissionsListRequest(analyzer);
                    break;
                case MessageTypes.OPTION_FILES_LIST_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsOptionFileLicensed)
                    {
                        // The denied-server list is built only after the option-file license check
                        // passes, so an unlicensed request does no lookup.
                        deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                        responseString = RequestProcessor.ProcessOptFilesListRequest(analyzer, deniedServersIds);
                    }
                    else
                    {
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use FlexLM Option File features. Please contact BravaTia sales for help");
                    }
                    break;
                case MessageTypes.UPDATE_OPTION_FILES_DETAILS_REQUEST:
                    // This update runs without the IsOptionFileLicensed check used by the listing
                    // and removal cases.
                    responseString = RequestProcessor.ProcessUpdateOptFileDetails(analyzer, session);
                    break;
                case MessageTypes.GET_HOSTS_PER_PAGE_REQUEST:
                    responseString = RequestProcessor.ProcessGetHostsPerPage(analyzer);
                    break;
                case MessageTypes.FULL_HOST_GROUPS_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessFullHostGroupsListRequest(analyzer);
                    break;
                case MessageTypes.FULL_IPS_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessFullIPsListRequest(analyzer);
                    break;
                case MessageTypes.REMOVE_OPTION_FILE_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsOptionFileLicensed)
                    {
                        responseString = RequestProcessor.ProcessRemoveOptFileRequest(analyzer);
                    }
                    else
                    {
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use FlexLM Option File features. Please contact BravaTia sales for help");
                    }
                    break;
                case MessageTypes.REMOVE_USER_REQUEST:
                    responseString = RequestProcessor.ProcessRemoveUserRequest(analyzer);
                    break;
                case MessageTypes.FULL_FEATURES_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessGetFullFeaturesList(analyzer);
                    break;
                case MessageTypes.REMOVE_HOST_REQUEST:
                    responseString = RequestProcessor.ProcessRemoveHostRequest(analyzer);
                    break;
                case MessageTypes.ADD_HOST_REQUEST:
                    responseString = RequestProcessor.ProcessAddHostRequest(analyzer);
                    break;
                case MessageTypes.REMOVE_HOST_GROUP_REQUEST:
                    responseString = RequestProcessor.ProcessRemoveHostGroupRequest(analyzer);
                    break;
                case MessageTypes.ADD_HOST_GROUP_REQUEST:
                    responseString = RequestProcessor.ProcessAddHostGroupRequest(analyzer);
                    break;
                case MessageTypes.GET_PER_FEATURES_DATA_REQUEST:
                    responseString = RequestProcessor.ProcessGetPerFeatureDataRequest(analyzer);
                    break;
                case MessageTypes.GET_PER_USERS_DATA_REQUEST:
                    // The five GET_PER_*_DATA cases share one processor. Each passes the matching
                    // UPDATE message type and an entity kind; for example,
                    // GET_PER_GROUPS_DATA_REQUEST passes UPDATE_PER_GROUPS_DATA_REQUEST and
                    // OptionEntityType.GROUP.
                    responseString = RequestProcessor.ProcessGetPerEntityPermissionsDataRequest(analyzer, MessageTypes.UPDATE_PER_USERS_DATA_REQUEST, OptionEntityType.USER);
                    break;
                case MessageTypes.GET_PER_GROUPS_DATA_REQUEST:
                    responseString = RequestProcessor.ProcessGetPerEntityPermissionsDataRequest(analyzer, MessageTypes.UPDATE_PER_GROUPS_DATA_REQUEST, OptionEntityType.GROUP);
                    break;
                case MessageTypes.GET_PER_HOSTS_DATA_REQUEST:
                    responseString = RequestProcessor.ProcessGetPerEntityPermissionsDataRequest(analyzer, MessageTypes.UPDATE_PER_HOSTS_DATA_REQUEST, OptionEntityType.HOST);
                    break;
                case MessageTypes.GET_PER_HOST_GROUPS_DATA_REQUEST:
                    responseString = RequestProcessor.ProcessGetPerEntityPermissionsDataRequest(analyzer, MessageTypes.UPDATE_PER_HOST_GROUPS_DATA_REQUEST, OptionEntityType.HOST_GROUP);
                    break;
                case MessageTypes.GET_PER_DOMAINS_DATA_REQUEST:
                    // The domains request maps to OptionEntityType.INTERNET, not to a kind named
                    // after domains.
                    responseString = RequestProcessor.ProcessGetPerEntityPermissionsDataRequest(analyzer, MessageTypes.UPDATE_PER_DOMAINS_DATA_REQUEST, OptionEntityType.INTERNET);
                    break;
                case MessageTypes.UPDATE_FEATURE_DETAILS_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateFeatureDetailsRequest(analyzer);
                    break;
                case MessageTypes.FULL_POLICY_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessGetFullPolicyListRequest(analyzer);
                    break;
                case MessageTypes.UPDATE_POLICY_DETAILS_REQUEST:
                    responseString = RequestProcessor.ProcessUpdatePolicyDetailsRequest(analyzer);
                    break;
                case MessageTypes.SAVE_ALL_PERMISSIONS_REQUEST:
                    responseString = RequestProcessor.ProcessSaveAllPermissions(analyzer);
                    break;
                case MessageTypes.GET_WORKING_HOURS_REQUEST:
                    responseString = RequestProcessor.ProcessGetWorkingHours(analyzer);
                    break;
                case MessageTypes.SET_WORKING_HOURS_REQUEST:
                    responseString = RequestProcessor.ProcessSetWorkingHours(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_CONFIGURED_SERVERS_REQUEST:
                    responseString = RequestProcessor.ProcessGetConfiguredServersRequest(analyzer);
                    break;
                case MessageTypes.GET_BASIC_CONFIG_REQUEST:
                    responseString = RequestProcessor.ProcessGetBasicConfig(analyzer, _useACL, session);
                    break;
                case MessageTypes.GET_EXPORT_CONFIGURATION_REQUEST:
                    responseString = RequestProcessor.ProcessGetExportConfig(analyzer, _useACL, session);
                    break;
                case MessageTypes.UPDATE_BRAVATIA_CONFIG_REQUEST:
                    // Both config updates use ProcessUpdateConfig. The final flag is true for
                    // UPDATE_BRAVATIA_CONFIG_REQUEST and false for UPDATE_ADVANCED_CONFIG_REQUEST.
                    // Both are on the ConfigurationOnly allow-list, so they still work in that
                    // state.
                    responseString = RequestProcessor.ProcessUpdateConfig(analyzer, _useACL, session, true);
                    break;
                case MessageTypes.UPDATE_ADVANCED_CONFIG_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateConfig(analyzer, _useACL, session, false);
                    break;
                case MessageTypes.GET_AGENT_SETTINGS_REQUEST:   //get settings from the agent
                    responseString = RequestProcessor.ProcessGetAgentSettingsRequest(analyzer, _useACL, session);
                    break;
                case MessageTypes.SET_AGENT_SETTINGS_REQUEST:   //set settings in the agent
                    responseString = RequestProcessor.ProcessSetAgentSettingsRequest(analyzer, _useACL, session);
                    break;
                case MessageTypes.GET_ACTIVE_AGENT_SETTINGS_REQUEST:   //get settings from database
                    responseString = RequestProcessor.ProcessGetActiveAgentSettingsRequest(analyzer, _useACL, session);
                    break;
                case MessageTypes.SAVE_ACTIVE_AGENT_SETTINGS_REQUEST: //update settings in database
                    responseString = RequestProcessor.ProcessSaveActiveAgentSettingsRequest(analyzer, _useACL, session);
                    break;
                case MessageTypes.GET_FEATURE_DESCRIPTION_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessGetFeatureDescriptionList(analyzer);
                    break;
                case MessageTypes.ADD_FEATURE_DESCRIPTION_REQUEST:
                    responseString = RequestProcessor.ProcessAddFeatureDescription(analyzer);
                    break;
                case MessageTypes.DELETE_FEATURE_DESCRIPTION_REQUEST:
                    responseString = RequestProcessor.ProcessDeleteFeatureDescription(analyzer);
                    break;
                case MessageTypes.UPDATE_FEATURE_DESCRIPTION_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateFeatureDescription(analyzer);
                    break;
                case MessageTypes.GET_PACKAGES_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessGetPackagesList(analyzer);
                    break;
                case MessageTypes.GET_FEATURES_PER_PACKAGE_REQUEST:
                    responseString = RequestProcessor.ProcessGetFeaturesPerPackage(analyzer);
                    break;
                case MessageTypes.UPDATE_FEATURES_PER_PACKAGE_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateFeaturesPerPackage(analyzer);
                    break;
                case MessageTypes.GET_QUERY_DATA_REQUEST:
                    responseString = RequestProcessor.ProcessGetQueryData(analyzer);
                    break;
                case MessageTypes.GET_QUERY_NAMES_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.GetQueryNames(analyzer, deniedServersIds);
                    break;
                case MessageTypes.ADD_QUERY_REQUEST:
                    responseString = RequestProcessor.ProcessAddQuery(analyzer);
                    break;
                case MessageTypes.DELETE_QUERY_REQUEST:
                    responseString = RequestProcessor.ProcessDeleteQuery(analyzer);
                    break;
                case MessageTypes.GET_USER_DENIALS_CHART_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    // .Result blocks this thread until the task completes. If the task faults, the
                    // exception is wrapped in an AggregateException, which AnalyzeMessage's catch
                    // turns into "Server Error".
                    responseString = RequestProcessor.ProcessGetDenialsChartRequest(analyzer, deniedServersIds).Result;
                    break;
                case MessageTypes.CLOSE_APPLICATION_REQUEST:
                    responseString = RequestProcessor.ProcessCloseApplicationRequest(analyzer);
                    break;
                case MessageTypes.UPDATE_FEATURES_DESCRIPTION_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateFeaturesDescriptionList(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_USER_DESCRIPTION_REQUEST:
                    responseString = RequestProcessor.ProcessGetUserDescription(analyzer);
                    break;
                case MessageTypes.DELETE_WORKSTATIONS_REQUEST:
                    responseString = RequestProcessor.ProcessDeleteWorkstations(analyzer, session, _useACL);
                    break;
                case MessageTypes.CLEAR_EASYADMIN_ALERTS_REQUEST:
                    responseString = RequestProcessor.ProcessClearEasyAdminAlerts(analyzer);
                    break;
                case MessageTypes.GET_USERS_FOR_PAGE_REQUEST:
                    responseString = RequestProcessor.ProcessGetUsersForPage(analyzer);
                    break;
                case MessageTypes.COUNT_USERS_FOR_PAGE_REQUEST:
                    responseString = RequestProcessor.ProcessCountGetUsersForPage(analyzer);
                    break;
                case MessageTypes.GET_CHILD_GROUPS_REQUEST:
                    responseString = RequestProcessor.ProcessGetChildGroupsRequest(analyzer);
                    break;
                case MessageTypes.ADD_USERS_TO_GROUP_REQUEST:
                    responseString = RequestProcessor.ProcessAddUsersToGroup(analyzer, session, _useACL);
                    break;
                case MessageTypes.DELETE_USERS_FROM_GROUP_REQUEST:
                    responseString = RequestProcessor.ProcessDeleteUsersFromGroup(analyzer, session, _useACL);
                    break;
                case MessageTypes.ADD_ROLE_REQUEST:
                    // Role cases from here to DELETE_ROLE_REQUEST check IsRolesLicensed on each
                    // request and return a fixed Roles licensing message when it is false.
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRolesLicensed)
                        responseString = RequestProcessor.ProcessAddRole(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Roles features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.ADD_ROLES_TO_PARENT_ROLE_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRolesLicensed)
                        responseString = RequestProcessor.ProcessAddRolesToParentRole(analyzer);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Roles features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.ADD_ROLE_TO_PARENT_ROLES_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRolesLicensed)
                        responseString = RequestProcessor.ProcessAddRoleToParentRoles(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Roles features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.GET_UPDATE_ENTITY_RESOURCE_PAGE_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRolesLicensed)
                        responseString = RequestProcessor.ProcessUpdateEntityToResources(analyzer);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Roles features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.GET_UPDATE_ROLE_TO_ROLES_PAGE_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRolesLicensed)
                        responseString = RequestProcessor.ProcessUpdateRoleToRoles(analyzer);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Roles features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.ADD_RESOURCE_TO_ENTITIES_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRolesLicensed)
                        responseString = RequestProcessor.ProcessAddResourceToEntities(analyzer);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Roles features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.ADD_RESOURCES_TO_ENTITY_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRolesLicensed)
                        responseString = RequestProcessor.ProcessAddResourcesToEntity(analyzer);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Roles features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.DUPLICATE_ROLE_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRolesLicensed)
                        responseString = RequestProcessor.ProcessDuplicateRole(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Roles features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.DELETE_ROLE_REQUEST:
                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRolesLicensed)
                        responseString = RequestProcessor.ProcessDeleteRole(analyzer, session, _useACL);
                    else
                        responseString = XMLBuilder.BuildErrorMessage("You are not licensed to use Roles features. Please contact BravaTia sales for help");
                    break;
                case MessageTypes.ADD_ROLES_TO_USER_REQUEST:
                    // From this case on, the role-related requests run without the IsRolesLicensed
                    // check.
                    responseString = RequestProcessor.ProcessAddRolesToUser(analyzer, session, _useACL);
                    break;
                case MessageTypes.ADD_ROLE_TO_USERS_REQUEST:
                    responseString = RequestProcessor.ProcessAddRoleToUsers(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_EDIT_ROLE_PAGE_REQUEST:
                    responseString = RequestProcessor.ProcessEditRole(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_USER_ROLES_REQUEST:
                    responseString = RequestProcessor.ProcessGetUserRoles(analyzer);
                    break;
                case MessageTypes.GET_ROLE_PARENTS_REQUEST:
                    responseString = RequestProcessor.ProcessGetRoleParents(analyzer);
                    break;
                case MessageTypes.UPDATE_USER_TO_ROLES_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateUserToRoles(analyzer);
                    break;
                case MessageTypes.GET_INFO_ROLES_WITH_USER_REQUEST:
                    responseString = RequestProcessor.ProcessGetInfoRolesWithUser(analyzer);
                    break;
                case MessageTypes.GET_INFO_RESOURCE_WITH_USER_REQUEST:
                    responseString = RequestProcessor.ProcessGetInfoResourceWithUser(analyzer);
                    break;
                case MessageTypes.ADD_ROLES_TO_GROUP_REQUEST:
                    responseString = RequestProcessor.ProcessAddRolesToGroup(analyzer, session, _useACL);
                    break;
                case MessageTypes.ADD_ROLE_TO_GROUPS_REQUEST:
                    responseString = RequestProcessor.ProcessAddRoleToGroups(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_GROUP_ROLES_REQUEST:
                    responseString = RequestProcessor.ProcessGetGroupRoles(analyzer);
                    break;
                case MessageTypes.UPDATE_GROUP_TO_ROLES_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateGroupToRoles(analyzer);
                    break;
                case MessageTypes.GET_INFO_ROLES_WITH_GROUP_REQUEST:
                    responseString = RequestProcessor.ProcessGetInfoRolesWithGroup(analyzer);
                    break;
                case MessageTypes.GET_INFO_RESOURCE_WITH_GROUP_REQUEST:
                    responseString = RequestProcessor.ProcessGetInfoResourceWithGroup(analyzer);
                    break;
                case MessageTypes.GET_ROLES_LIST_REQUEST:
                    responseString = RequestProcessor.ProcessGetAllRoles(analyzer);
                    break;
                case MessageTypes.DELETE_USERS_FROM_ROLE_REQUEST:
                    responseString = RequestProcessor.ProcessDeleteUsersFromRole(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_USER_GROUPS_REQUEST:
                    responseString = RequestProcessor.ProcessGetRoleResources(analyzer);
                    break;
                case MessageTypes.GET_ROLE_DETAILS_REQUEST:
                    responseString = RequestProcessor.ProcessGetRoleDetails(analyzer);
                    break;
                case MessageTypes.GET_RESOURCES_FOR_PAGE_REQUEST:
                    responseString = RequestProcessor.ProcessGetResourcesForPage(analyzer);
                    break;
                case MessageTypes.DELETE_ROLE_PARENTS_REQUEST:
                    responseString = RequestProcessor.ProcessDeleteRoleParents(analyzer, session, _useACL);
                    break;
                case MessageTypes.UPDATE_ROLE_RESOURCES_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateRoleResources(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_ROLE_GROUPS_REQUEST:
                    responseString = RequestProcessor.ProcessGetRoleGroups(analyzer);
                    break;
                case MessageTypes.DELETE_GROUP_FROM_ROLE_REQUEST:
                    responseString = RequestProcessor.ProcessDeleteGroupsFromRole(analyzer, session, _useACL);
                    break;
                case MessageTypes.UPDATE_USER_ROLES_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateUserRoles(analyzer);
                    break;
                case MessageTypes.EDIT_ADMIN_LOGIN_REQUEST:
                    // Admin login edits take _useACL and the session. A regular user's password
                    // change takes only the session.
                    responseString = RequestProcessor.ProcessEditAdminLogin(analyzer, _useACL, session);
                    break;
                case MessageTypes.CHANGE_REGULARUSER_PASSWORD_REQUEST:
                    responseString = RequestProcessor.ProcessEditRegularUserLogin(analyzer, session);
                    break;
                case MessageTypes.LOGOUT_REQUEST:
                    // Logout passes the analyzer and _useACL but not the looked-up session.
                    responseString = RequestProcessor.ProcessUserLogout(analyzer, _useACL);
                    break;
                case MessageTypes.DUPLICATE_USER_PERMISSION_REQUEST:
                    responseString = RequestProcessor.ProcessDuplicateUserPermission(analyzer);
                    break;
                case MessageTypes.TOGGLE_GET_STARTED_OPTION_REQUEST:
                    responseString = RequestProcessor.ProcessGetStartedPermissions(analyzer, session, _useACL);
                    break;
                case MessageTypes.DUPLICATE_GROUP_PERMISSION_REQUEST:
                    responseString = RequestProcessor.ProcessDuplicateGroupPermission(analyzer);
                    break;
                case MessageTypes.GET_CONTROLPANEL_PERMISSIONS_REQUEST:
                    _logger.Debug("=========== Starting GetControlPanelPermissions =============");
                    // This case is wrapped in the same Starting/Finished debug lines as the login
                    // and permission cases above.
                    responseString = RequestProcessor.ProcessControlPanelPermissionsRequest(analyzer, session, _useACL);
                    _logger.Debug("=========== Finished GetControlPanelPermissions =============");
                    break;
                case MessageTypes.GET_LICENSEPANEL_PERMISSIONS_REQUEST:
                    responseString = RequestProcessor.ProcessGetLicensePanelPermissions(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_ACTIVE_PRODUCT_PANEL_PERMISSIONS_REQUEST:
                    responseString = RequestProcessor.ProcessGetActiveProductsPanelPermissions(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_PERMISSION_TYPE:
                    responseString = RequestProcessor.ProcessGetPermissionType(analyzer);
                    break;
                case MessageTypes.GET_PERMISSIONS_PROBLEM_REQUEST:
                    // The one processor call in this switch that is not given the analyzer; it
                    // receives the custName parameter instead of analyzer.CustomerName.
                    responseString = RequestProcessor.ProcessGetAdministrationItemsPermissions(_useACL, session, custName);
                    break;
                case MessageTypes.GET_ROLE_SETTING_REQUEST:
                    responseString = RequestProcessor.ProcessGetRoleSetting(analyzer, session);
                    break;
                case MessageTypes.UPDATE_ROLE_SETTING_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateRoleSetting(analyzer);
                    break;
                case MessageTypes.ADD_IP_REQUEST:
                    responseString = RequestProcessor.ProcessAddIP(analyzer);
                    break;
                case MessageTypes.DELETE_IPS_REQUEST:
                    responseString = RequestProcessor.ProcessDeleteIPs(analyzer);
                    break;
                case MessageTypes.ADD_HOST_TO_HOSTGROUP_REQUEST:
                    responseString = RequestProcessor.ProcessAddHostsToHostGroup(analyzer);
                    break;
                case MessageTypes.DELETE_HOSTS_FROM_HOSTGROUP_REQUEST:
                    responseString = RequestProcessor.ProcessDeleteHostsFromHostGroup(analyzer);
                    break;
                case MessageTypes.WRITE_TO_SERVER_REQUEST:
                    responseString = RequestProcessor.ProcessWriteToServer(analyzer);
                    break;
                case MessageTypes.DELETE_GROUP2_REQUEST:
                    responseString = RequestProcessor.ProcessDeleteGroup2(analyzer, session, _useACL);
                    break;
                case MessageTypes.AGENT_VERSIONS_REQUEST:
                    responseString = RequestProcessor.ProcessAgentVersionsRequest(analyzer);
                    break;
                case MessageTypes.UPDATE_PRODUCTS_FEATURES_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateProductsFeatures(analyzer);
                    break;
                case MessageTypes.UPDATE_PRODUCTS_FEATURES2_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateProductsFeatures2(analyzer);
                    break;
                case MessageTypes.UPDATE_PACKAGE_FEATURES2_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateFeaturesPackages(analyzer);
                    break;
                case MessageTypes.GET_LICENSE_ACTIVITY_PANEL_PERMISSIONS_REQUEST:
                    responseString = RequestProcessor.ProcessGetLicenseActivityPanelPermissions(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_FEATURE_USAGE_STATISTICS:
                    // This statistics read and the next refresh deniedServersIds first. Adding and
                    // deleting selected statistics do not use the list.
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessGetFeatureUsageStatistics(analyzer, deniedServersIds);
                    break;
                case MessageTypes.GET_SELECTED_STATISTICS_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessGetSelectedStatistics(analyzer, deniedServersIds);
                    break;
                case MessageTypes.ADD_SELECTED_STATISTICS_REQUEST:
                    responseString = RequestProcessor.ProcessAddSelectedStatistics(analyzer);
                    break;
                case MessageTypes.DELETE_SELECTED_STATISTICS_REQUEST:
                    responseString = RequestProcessor.ProcessDeleteSelectedStatistics(analyzer);
                    break;
                case MessageTypes.GET_LICENSES_INFORMATION_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.ProcessGetLicensesInformation(analyzer, deniedServersIds);
                    break;
                case MessageTypes.SET_ADMIN_REQUEST:
                    responseString = RequestProcessor.ProcessSetAdmin(analyzer, session, _useACL);
                    break;
                case MessageTypes.ADMINISTER_HOST_REQUEST:
                    // Host administration and setting an admin both pass the session and _useACL,
                    // so the processor can use the caller's login.
                    responseString = RequestProcessor.ProcessAdministerHostRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.ACTIVE_AND_DIRECTORY_GROUPS_REQUEST:
                    responseString = RequestProcessor.ProcessADGroupUsageRequest(analyzer, _isLightVersion);
                    break;
                case MessageTypes.GET_MONITORED_PROCESSES_REQUEST:
                    responseString = RequestProcessor.ProcessGetMonitoredProcessesRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.UPDATE_MONITORED_PROCESSES_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateMonitoredProcessesRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.ADD_MONITORED_PROCESS_REQUEST:
                    responseString = RequestProcessor.ProcessAddMonitoredProcessesRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.DELETE_MONITORED_PROCESS_REQUEST:
                    responseString = RequestProcessor.ProcessDeleteMonitoredProcessesRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_PROCESS_FEATURES_REQUEST:
                    responseString = RequestProcessor.ProcessGetProcessFeaturesRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.ADD_FEATURE_TO_PROCESS_REQUEST:
                    responseString = RequestProcessor.ProcessAddFeatureToProcessRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.ADD_VENDORFEATURES_TO_PROCESS_REQUEST:
                    responseString = RequestProcessor.ProcessAddVendorFeaturesToProcessRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.REMOVE_PROCESS_FEATURE_REQUEST:
                    responseString = RequestProcessor.ProcessRemoveProcessFeatureRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_LICENSE_RELEASE_METHOD_REQUEST:
                    responseString = RequestProcessor.ProcessGetLicenseReleaseMethodsRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_PROCESS_DEFAULT_SETTINGS_REQUEST:
                // Two type names share one handler, so either name returns the same default
                // process settings.
                case MessageTypes.GET_DEFAULT_PROCESS_SETTINGS_REQUEST:
                    responseString = RequestProcessor.ProcessGetDefaultProcessSettingsRequest(analyzer);
                    break;
                case MessageTypes.GET_USER_SETTINGS_REQUEST:
                    responseString = RequestProcessor.ProcessGetUserSettingsRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.SAVE_USER_SETTINGS_REQUEST:
                    responseString = RequestProcessor.ProcessSaveUserSettingsRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.BROKER_MESSAGE_REQUEST:
                    // The raw message is parsed by the customer's broker manager, and the
                    // resulting sending host and port select the license-manager handler. Both
                    // lookups use analyzer.CustomerName through CustomerMapper.Map.
                    BaseBrokerMessage brokerMessage = CustomerMapper.Map[analyzer.CustomerName].BrokersMgr.ParseMessage(analyzer.Message);
                    LMHandler lmHandler = CustomerMapper.Map[analyzer.CustomerName].LmsSupervisor.FetchLMHandlerByHostPort(brokerMessage.SendingHost, brokerMessage.SendingPort);
                    // With no handler for that host and port, the client gets a bare "error"
                    // message. The detailed text naming the customer, host and port goes only to
                    // the log.
                    if (lmHandler == null)
                    {
                        string err = string.Format("LMHandler not found for customer: {0}, host:{1}, port{2}", analyzer.CustomerName, brokerMessage.SendingHost, brokerMessage.SendingPort);
                        responseString = XMLBuilder.BuildErrorMessage("error");
                        _logger.Error(err);
                    }
                    else
                    {
                        // The handler gets the original message text, not the parsed broker
                        // message, along with the sending host and port.
                        responseString = lmHandler.ProcessMessage(brokerMessage.SendingHost, brokerMessage.SendingPort, analyzer.Message);
                    }
                    break;
                case MessageTypes.REMOVE_LICENSE_HOST_REQUEST:
                    responseString = RequestProcessor.RemoveBroker(analyzer);
                    break;
                case MessageTypes.GET_HOSTS_AVAILABLE_REQUEST:
                    responseString = RequestProcessor.GetHostAvailability(analyzer);
                    break;
                case MessageTypes.GET_SESSION_IDLE_TIMES_REQUEST:
                    responseString = RequestProcessor.GetSessionIdleTimes(analyzer);
                    break;
                case MessageTypes.GET_USER_WORKSTATIONS_REQUEST:
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    responseString = RequestProcessor.GetAuditUserDetailsReportRequest(analyzer, deniedServersIds);
                    break;
                case MessageTypes.CLEANUP_LM_DATA_REQUEST:
                    responseString = RequestProcessor.ProcessCleanupDataRequest(analyzer, session, _useACL);
                    break;
                case MessageTypes.GET_DATA_CLEANUP_PROGRESS_STATUS_REQUEST:
                    responseString = RequestProcessor.ProcessGetDataCleanupProgressStatusRequest(analyzer, session, _useACL);
                    break;
                // This case and the labels under it all go to the SyncManager instance's
                // HandleMessage, which receives the analyzer and can branch on its message type.
                case MessageTypes.GET_LDAP_SETTINGS_REQUEST:
                case MessageTypes.SAVE_LDAP_SETTINGS_REQUEST:
                case MessageTypes.TEST_LDAP_SETTINGS_REQUEST:
                case MessageTypes.GET_LDIF_FILE_LIST_REQUEST:
                case MessageTypes.UPDATE_LDIF_FILE_LIST_REQUEST:
                case MessageTypes.LDIF_SYNC_REQUEST:
                case MessageTypes.LDAP_SYNC_REQUEST:
                // The configuration tool's sync preview (LdapPreviewRequest, the same value).
                case MessageTypes.LDAP_GET_PREVIEW_MESSAGE_TYPE:
                case MessageTypes.GET_LDAP_SYNC_MESSAGES_REQUEST:
                case MessageTypes.CLEAR_LDAP_SYNC_MESSAGES_REQUEST:
                case MessageTypes.GET_SYNC_SCHEDULE_SETTINGS_REQUEST:
                    responseString = SyncManager.Instance().HandleMessage(analyzer);
                    break;

                case MessageTypes.GET_DEFAULT_TIMEZONE_SETTINGS_REQUEST:
                    responseString = RequestProcessor.ProcessGetDefaultTimeZoneSettingsRequest(analyzer);
                    break;

                case MessageTypes.UPDATE_DEFAULT_TIMEZONE_SETTINGS_REQUEST:
                    responseString = RequestProcessor.ProcessUpdateDefaultTimeZoneSettingsRequest(analyzer);
                    break;

                default:
                    // Any type without a case is logged by name and answered with "Unknown Request
                    // Error". GET_PNG_REPORT_REQUEST has no case here, so it ends in this branch
                    // when it is sent in a format other than pdf.
                    _logger.Error(string.Format("Unknown request type: {0}", analyzer.TypeOfMessage.ToString()));
                    responseString = XMLBuilder.BuildErrorMessage("Unknown Request Error");
                    break;
            }
            // responseString is declared as object, and every branch assigns it a string,
            // including the cases that return "", so this cast does not fail.
            return (string)responseString;
        }

        /// <summary>
        /// Adds nothing to base.Stop, so shutdown behaves the same as in ListenerBase.
        /// </summary>
        internal override void Stop()
        {
            base.Stop();
        }

    }
}
