/*
 * Hosts the admin API and holds the request checks that BaseAPI runs before each handler. Start
 * reads the port and secured flag from the "none" customer's configuration before base.Start. The
 * overridden properties hand those values to ServiceBase, together with the service type, contract
 * name, Windows-authentication setting and single-call concurrency. AnalyzeRequest checks the
 * customer, then session and IP, then licensing through CheckLicensing. It raises ACLRefreshed
 * when a security update changes UseACL, and it returns any failure as the Error of its response
 * instead of throwing.
 */
using log4net;
using log4net.Config;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.Implementations;
using BravaTia.Server.Services.OperationContracts;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;

namespace BravaTia.Server.Services
{
    internal class UIService : ServiceBase
    {
        /// <summary>
        /// Stays null when api_service_port is missing or blank.
        /// </summary>
        private string _port;

        /// <summary>
        /// Stays false unless api_port_secured is set.
        /// </summary>
        private bool _secured;

        public UIService()
        {

        }

        protected override Type ServiceType
        {
            get
            {
                return typeof(AdminAPI);
            }
        }

        protected override string ImplementedContractName
        {
            get
            {
                return "BravaTia.Server.Services.OperationContracts.IAdminAPI";
            }
        }

        protected override string ServicePort
        {
            get
            {
                return _port;
            }
        }

        protected override bool PortSecured
        {
            get
            {
                return _secured;
            }
        }

        public override void Start()
        {
            // Settings are trimmed before use; a blank setting leaves the field unchanged.
            string apiServicePort = CustomerMapper.Map["none"].Config.Get("api_service_port");
            if (apiServicePort != null && apiServicePort.Trim() != string.Empty)
            {
                _port = apiServicePort.Trim();
            }

            var portSecured = CustomerMapper.Map["none"].Config.Get("api_port_secured");
            if (portSecured != null && portSecured.Trim() != string.Empty)
            {
                // Convert.ToBoolean accepts only True or False in any case; a value such as yes or
                // 1 throws FormatException, so Start fails before base.Start.
                _secured = Convert.ToBoolean(portSecured.Trim());
            }

            // Called last because ServicePort and PortSecured return the fields set above.
            base.Start();
        }

        internal override void Stop()
        {
            base.Stop();
        }

        public static event EventHandler<RefreshACLEventArgs> ACLRefreshed;

        /// <summary>
        /// Copies the delegate first so an unsubscribe between the null check and the call cannot
        /// leave it null; the sender is null because the event is static.
        /// </summary>
        protected static void OnACLRefreshed(RefreshACLEventArgs e)
        {
            EventHandler<RefreshACLEventArgs> handler = ACLRefreshed;
            if (handler != null)
            {
                handler(null, e);
            }
        }

        /// <summary>
        /// Bundles the analyzer, the response (Error set or empty), client IP, login session and
        /// ACL refresh flag; BaseAPI runs the handler only when Response.Error is null. Checks stop
        /// at the first failure: unknown customer, then session and IP, then licensing.
        /// </summary>
        public static SoapAnalyzerResponse AnalyzeRequest(BaseRequest request, AuthenticationDto authentication)
        {
            BaseResponse response = null;
            SoapAnalyzer analyzer = null;
            string clientIPAddress = String.Empty;
            BravaTia.Server.DAL.ACL.Domain.LoginSession loginSession = null;
            bool refreshAcl = false;

            try
            {
                response = new BaseResponse();

                analyzer = new SoapAnalyzer(request, authentication);

                // Applies only in SaaS mode: customer id none passes, and any other id must be a
                // known customer name. A rejected customer skips the session check, so
                // ClientIPAddress stays empty.
                if (CustomerMapper.SaasMode && request.BaseInfo.CustomerId != "none" && !CustomerMapper.CustomerNames.Contains(request.BaseInfo.CustomerId))
                {
                    response = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ERR_UNKNOWN_CUST, $"Unknown customer: {request.BaseInfo.CustomerId}");
                }
                else
                {
                    clientIPAddress = GetClientIPAddress();
                    // loginSession is set by the helper and may be null on failure, which is why
                    // the log line then prints 0.
                    if (!ACLSessionHelper.CheckSessionAndIP(analyzer, clientIPAddress, _useACL, _logger, out loginSession))
                    {
                        response = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ERR_INVALID_SESSION, "Session does not exist or expired. Please login");
                        _logger.ErrorFormat("Session: {0} from IP: {1} does not exist or expired.", (loginSession != null ? loginSession.SessionID : "0"), clientIPAddress);
                    }
                    else if (analyzer.TypeOfMessage != MessageTypes.SUBSCRIPTION_LICENSE_CHANGED && analyzer.TypeOfMessage != MessageTypes.ROUTER_HANDSHAKE && analyzer.TypeOfMessage != MessageTypes.ROUTER_KEEPALIVE)//exceptions
                    {
                        //Licensing check
                        response = CheckLicensing(analyzer);

                        // Only reached for message types outside the three that skip licensing
                        // (license change, router handshake, router keep-alive). When a
                        // security-settings update asks for a UseACL value different from the
                        // current one, the event fires here, before the handler runs and whatever
                        // the licensing result. RefreshACL then lets PerformRequest call
                        // RefreshUseAcl after a successful handler.
                        if ((analyzer.TypeOfMessage == MessageTypes.SECURITY_SETTINGS_UPDATE) && (request is UpdateSecuritySettingsRequest) && (((UpdateSecuritySettingsRequest)request).UseACL != UseACL))
                        {
                            refreshAcl = true;
                            OnACLRefreshed(new RefreshACLEventArgs(((UpdateSecuritySettingsRequest)request).UseACL));
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                // Any exception, including one from the SoapAnalyzer constructor that leaves
                // Analyzer null, becomes ERR_SERVER, and a result object is still returned.
                response = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ERR_SERVER, "Server Error");
                _logger.Error("Server Error", ex);
            }

            var result = new SoapAnalyzerResponse();
            result.Analyzer = analyzer;
            result.Response = response;
            result.ClientIPAddress = clientIPAddress;
            result.LoginSession = loginSession;
            result.RefreshACL = refreshAcl;

            return result;
        }

        /// <summary>
        /// Returns a BaseResponse without Error when the request may proceed. The blocking states
        /// are None, Expired, LiveMonitoringAbuse, and UsersOveruse only under an ENTERPRISE
        /// license. UsersOveruse under other license types, and any state without a case, pass.
        /// </summary>
        internal static BaseResponse CheckLicensing(IAnalyzer analyzer)
        {
            var response = new BaseResponse();
            var bravaTiaLicenseType = BravaTiaLicensingManager.Instance(analyzer.CustomerName).BravaTiaLicenseType;
            LicensedUIOperations licensedUIOperation = BravaTiaLicensingManager.Instance(analyzer.CustomerName).GetLicensedUIOperations();

            switch (licensedUIOperation)
            {
                case LicensedUIOperations.None:
                case LicensedUIOperations.Expired:
                case LicensedUIOperations.UsersOveruse when bravaTiaLicenseType == LicenseManager.MitaRex.Enums.BravaTiaLicenseTypes.ENTERPRISE:
                case LicensedUIOperations.LiveMonitoringAbuse:
                    {
                        var errorCode = MessageErrorCodes.ERR_UI_NOT_LICENSED;
                        var errorMessage = "You are not licensed to perform this request or there was an error reading your license file.<br> Please contact BravaTia sales for help.";

                        // Picks the specific error: Expired gives LicenseExpired, and ENTERPRISE
                        // with UsersOveruse or LiveMonitoring with LiveMonitoringAbuse give
                        // LicenseUsersOveruse. Everything else keeps ERR_UI_NOT_LICENSED,
                        // including license types outside these four cases.
                        switch (bravaTiaLicenseType)
                        {
                            case LicenseManager.MitaRex.Enums.BravaTiaLicenseTypes.ENTERPRISE:
                            case LicenseManager.MitaRex.Enums.BravaTiaLicenseTypes.LiveMonitoring:
                            case LicenseManager.MitaRex.Enums.BravaTiaLicenseTypes.Subscription:
                            case LicenseManager.MitaRex.Enums.BravaTiaLicenseTypes.NONE:
                                if (licensedUIOperation == LicensedUIOperations.Expired)
                                {
                                    errorCode = MessageErrorCodes.LicenseExpired;
                                    errorMessage = "You are not licensed to perform this request because your license was expired.<br> Please contact BravaTia sales for help.";
                                    break;
                                }

                                if (bravaTiaLicenseType == LicenseManager.MitaRex.Enums.BravaTiaLicenseTypes.ENTERPRISE && licensedUIOperation == LicensedUIOperations.UsersOveruse)
                                {
                                    errorCode = MessageErrorCodes.LicenseUsersOveruse;
                                    errorMessage = "You are not licensed to perform this request because you have exceeded the licensed number of users.<br> Please contact BravaTia sales for help.";
                                    break;
                                }

                                if (bravaTiaLicenseType == LicenseManager.MitaRex.Enums.BravaTiaLicenseTypes.LiveMonitoring && licensedUIOperation == LicensedUIOperations.LiveMonitoringAbuse)
                                {
                                    errorCode = MessageErrorCodes.LicenseUsersOveruse;
                                    errorMessage = "LiveMonitoring license can not be enforced.<br> Please contact BravaTia sales for help.";
                                }
                                break;
                        }

                        // Host name, MAC address, license type and master id travel with the error
                        // as extended info.
                        var extendedInfo = new List<KeyValueStringPair>();
                        extendedInfo.Add(new KeyValueStringPair { Key = "HOSTNAME", Value = BravaTia.Shared.Tools.GetHostName() });
                        extendedInfo.Add(new KeyValueStringPair { Key = "MAC", Value = BravaTia.Shared.Tools.GetMacAddress() });
                        extendedInfo.Add(new KeyValueStringPair { Key = "LICENSE_TYPE", Value = BravaTiaLicensingManager.Instance(analyzer.CustomerName).BravaTiaLicenseType.ToString() });
                        extendedInfo.Add(new KeyValueStringPair { Key = "MASTERID", Value = BravaTiaLicensingManager.Instance(analyzer.CustomerName).MasterId });
                        var allowedRequestTypes = new List<MessageTypes>() { MessageTypes.INTEGRATION_REPORT_VENDORS, MessageTypes.GET_LICENSE_STATUS};

                        // Lets INTEGRATION_REPORT_VENDORS and GET_LICENSE_STATUS through only when
                        // a specific error was chosen. Example: an expired license with
                        // GET_LICENSE_STATUS returns the empty response. State None with the same
                        // message stays blocked because its code remains ERR_UI_NOT_LICENSED.
                        if (!(errorCode != MessageErrorCodes.ERR_UI_NOT_LICENSED && allowedRequestTypes.Contains(analyzer.TypeOfMessage)))
                        {
                            response = SoapBuilder.BuildErrorMessage(errorCode, errorMessage, extendedInfo);
                            _logger.Error($"{analyzer.TypeOfMessage.ToString()}: {errorMessage}");
                            return response;
                        }
                    }
                    break;
                case LicensedUIOperations.ConfigurationOnly:
                    // In configuration-only mode only user, user group and security role add and
                    // edit messages pass, plus CSV user import in SaaS mode; every other message
                    // gets the ports-exceeded error.
                    var exceptionMessages = new List<MessageTypes>() { MessageTypes.ADDUSER, MessageTypes.EDITUSER, MessageTypes.ADDUSERGROUP, MessageTypes.EDITUSERGROUP, MessageTypes.ADD_SECURITY_ROLE, MessageTypes.UPDATE_SECURITY_ROLE };

                    if (CustomerMapper.SaasMode)
                        exceptionMessages.Add(MessageTypes.ADD_USERS_CSV);

                    if (!(exceptionMessages.Contains(analyzer.TypeOfMessage)))
                    {
                        response = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ERR_LICENSE_NUM_PORTS_EXCEED, "Number of configured ports exceeds number of licensed ports.<br> Please disable some ports or contact BravaTia sales for help.");
                        _logger.Error("Licensing error: Number of configured ports exceeds number of licensed ports");
                    }
                    break;
            }

            return response;
        }

        /// <summary>
        /// Read from the none customer's configuration on each access.
        /// </summary>
        protected override bool RequireWindowsAuthentication
        {
            get
            {
                return CustomerMapper.Map["none"].Config.EnabledTrustedAuthentication();
            }
        }

        protected override ConcurrencyMode ServiceConcurrencyMode
        {
            get
            {
                // ConcurrencyMode.Single makes each service instance process one call at a time.
                return ConcurrencyMode.Single;
            }
        }
    }
}
