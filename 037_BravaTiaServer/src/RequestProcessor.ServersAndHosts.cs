/*
 * Serves report and administration requests for license activity, usage durations, closed
 * processes, server statistics, candidate license servers, broker hosts, workstation and warning
 * lists, and agent updates. Each public method reads a parsed request and the customer name from
 * an analyzer. It then queries repositories or the per-customer state in CustomerMapper.Map, and
 * returns a response built by XMLBuilder, ResponseBuilder or SoapBuilder, some passed through
 * Transform. Where a permission check exists it runs before the work: ACL lookups keyed by the
 * session user, or an open path when ACL is off. The approve and ignore methods share the
 * customer's LmsSupervisor candidate collection; approving submits a new server configuration and
 * flags the candidate, while ignoring replaces the collection without the matched entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Xml.Xsl;

using log4net;

using NHibernate;
using NHibernate.Criterion;

using BravaTia.LicenseManager;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Properties;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;

using SeltaNo.Shared;


namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        ///
        /// LicensesActivityByGroup
        public static object ProcessLicenseActivityByGroupRequest(IAnalyzer analyzer, bool isLiveMonitoringVersion, List<int> deniedServersIds, bool useACL,
            LoginSession session)
        {
            // Live monitoring builds get a plain XML error here, unlike the duration report below,
            // which uses ResponseBuilder with a dedicated error code.
            if (isLiveMonitoringVersion)
                return XMLBuilder.BuildErrorMessage("This feature is available only at the full version of BravaTia");

            // CSV output is chosen when the header's XSL format equals CsvFormat; this flag later
            // clears paging and skips the total count query.
            var outputAsCSV = analyzer.ReqHeader.XslFormat == CsvFormat;
            var req = analyzer.GetUserUsageRequest();

            // A start time later than the current UTC clock is refused before any database work;
            // the end time is not checked here.
            if (req.StartTimeUTC > DateTime.UtcNow)
            {
                const string msg = "Start Time can not be in future time";
                return ResponseBuilder.BuildErrorMessage(analyzer,
                    MessageErrorCodes.Generic_Message, msg);
            }

            // Only the base LICENSES_ACTIVITY_BY_GROUP message type grouped by User is checked
            // against the user_name column permission; the numbered variants are not checked here.
            if (analyzer.TypeOfMessage == MessageTypes.LICENSES_ACTIVITY_BY_GROUP && req.GroupBy == "User")
            {
                // User id -1 is used when ACL is off, or when the session, its user or the user's
                // id is missing.
                var userId = useACL && session != null && session.SessionUser != null && session.SessionUser.ID.HasValue ? session.SessionUser.ID.Value : -1;
                var permissions = PermissionsHelper.Instance.GetLicenseActivityPanelPermissions(useACL, userId, false);

                string userNamePermission;
                // The request is refused only when the permission map exists, holds a user_name
                // entry and that entry is not exactly Allow; a null map or a missing key lets it
                // through. ProcessLicenseActivityGroupColumns reads the same map the other way,
                // offering User only on an explicit Allow.
                if (permissions != null && permissions.TryGetValue("user_name", out userNamePermission) && userNamePermission != "Allow")
                {
                    return XMLBuilder.BuildErrorMessage(string.Format("The {0} column is not allowed to be viewed.",
                      req.GroupBy));
                }
            }

            if (outputAsCSV)
            {
                // CSV export replaces the client's page window by setting both paging values to -1
                // before the repository query.
                req.BaseInfo.PagingData.StartRecord = -1;
                req.BaseInfo.PagingData.NumOfRecord = -1;
            }

            // Nested groups expand each selected group into itself followed by its descendants, in
            // request order. For example, GroupIDs [3, 7], where 3 has descendants [4, 5] and 7
            // has none, gives [3, 4, 5, 7]. A null descendant list counts as empty through
            // OrEmpty, and the result is not de-duplicated, so overlapping selections can repeat
            // ids.
            if (req.ConsiderNestedGroups && !req.GroupIDs.IsNullOrEmpty())
            {
                var groupRepo = new GroupRepository(analyzer.CustomerName);
                var groupIDs = new List<int>();
                foreach (var groupId in req.GroupIDs)
                {
                    groupIDs.Add(groupId);
                    groupIDs.AddRange(groupRepo.GetGroupDescendantIDS(groupId).OrEmpty());
                }

                // The expanded list overwrites req.GroupIDs, so the page query and the count query
                // below both see the same groups.
                req.GroupIDs = groupIDs;
            }

            var repository = new LicenseInUseRepository(analyzer.CustomerName);
            var usage = repository.GetLicenseActivityByGroupPerPage(deniedServersIds, req);

            long totalItems = 0;
            // The total count is queried only for non-CSV output when the client has not set
            // ExcludeTotalCount; otherwise totalItems stays 0 in the response.
            if (!outputAsCSV && !req.BaseInfo.PagingData.ExcludeTotalCount)
            {
                totalItems = repository.GetTotalLicenseActivityCount(deniedServersIds, req, true);
            }

            MessageTypes messageType;
            // Each request variant maps to its own response type: License_activity_by_group2 gets
            // group3, License_activity_by_group4 gets group5, and every other type, including the
            // base request, gets LICENSES_ACTIVITY_BY_GROUP_RESPONSE.
            switch (analyzer.TypeOfMessage)
            {
                case MessageTypes.License_activity_by_group2:
                    messageType = MessageTypes.License_activity_by_group3;
                    break;
                case MessageTypes.License_activity_by_group4:
                    messageType = MessageTypes.License_activity_by_group5;
                    break;
                default:
                    messageType = MessageTypes.LICENSES_ACTIVITY_BY_GROUP_RESPONSE;
                    break;
            }
            return ResponseBuilder.BuildLicensesActivityByGroupMessage(analyzer, messageType, req, usage,
                totalItems, analyzer.ReqHeader, outputAsCSV);
        }

        ///
        /// LicensesActivityGroupColumns
        public static object ProcessLicenseActivityGroupColumns(IAnalyzer analyzer, bool useACL, LoginSession session)
        {
            // The user id rule is the same as in the activity report: -1 when ACL is off or no
            // session user id is known.
            var userId = useACL && session != null && session.SessionUser != null && session.SessionUser.ID.HasValue ? session.SessionUser.ID.Value : -1;
            var permissions = PermissionsHelper.Instance.GetLicenseActivityPanelPermissions(useACL, userId, false);

            string userNamePermission;
            var supportedGroups = new List<string>();
            // User is offered as a grouping only when the permission map explicitly allows
            // user_name; a null map or a missing key hides it. The other six groupings are always
            // offered, and they follow User when it is present.
            if (permissions != null && permissions.TryGetValue("user_name", out userNamePermission) && userNamePermission == "Allow")
            {
                supportedGroups.Add("User");
            }

            supportedGroups.Add("Feature");
            supportedGroups.Add("Server");
            supportedGroups.Add("Vendor");
            supportedGroups.Add("Group");
            supportedGroups.Add("Project");
            supportedGroups.Add("Workstation");
            return ResponseBuilder.BuildLicenseActivityGroupColumnsMessage(analyzer, supportedGroups);
        }

        /// 
        /// TotalLicenseUsageDurationRequest
        public static object ProcessTotalLicenseUsageDurationRequest(IAnalyzer analyzer, bool isLiveMonitoringVersion, List<int> deniedServersIds)
        {
            // Live monitoring builds are answered with the DISPLAY_FEATURE_ONLY_ON_FULL_VERSION
            // code before the request is parsed.
            if (isLiveMonitoringVersion)
            {
                const string msg = "This feature is available only at the full version of BravaTia";
                return ResponseBuilder.BuildErrorMessage(analyzer,
                    MessageErrorCodes.DISPLAY_FEATURE_ONLY_ON_FULL_VERSION, msg);
            }

            var req = analyzer.GetUserUsageRequest();
            // This is the same nested-group expansion as in the activity report: each group id is
            // followed by its descendants, and duplicates are kept.
            if (req.ConsiderNestedGroups && !req.GroupIDs.IsNullOrEmpty())
            {
                var groupRepo = new GroupRepository(analyzer.CustomerName);
                var groupIDs = new List<int>();
                foreach (var groupId in req.GroupIDs)
                {
                    groupIDs.Add(groupId);
                    groupIDs.AddRange(groupRepo.GetGroupDescendantIDS(groupId).OrEmpty());
                }

                req.GroupIDs = groupIDs;
            }

            var repository = new LicenseInUseRepository(analyzer.CustomerName);

            bool tooManyHoursOrDaysErrorOccurred;
            // The repository sets the out flag when the total hours or days grow too large to
            // compute. In that case the usage result is ignored, and a generic error asks the user
            // to narrow the period or filters.
            var usage = repository.GetTotalLicenseActivityDuration(deniedServersIds, req, out tooManyHoursOrDaysErrorOccurred);
            object response;
            if (tooManyHoursOrDaysErrorOccurred)
            {
                response = ResponseBuilder.BuildErrorMessage(analyzer,
                  MessageErrorCodes.Generic_Message,
                  "Failed to get total license usage time, probably because the number of total usage time hours is too big, please decrease the time period or filter by other options to narrow the results.");
            }
            else
            {
                response = ResponseBuilder.BuildLicensesTotalUsageTimeMessage(analyzer, usage, analyzer.ReqHeader, req.ConsiderWorkHours, req.StartTimeUTC, req.EndTimeUTC, analyzer.CustomerName);
            }

            return response;
        }

        ///
        /// ClosedProcessesRequest
        public static string ProcessClosedProcessesRequest(XmlAnalyzer analyzer)
        {
            // As in the activity report, CSV format sets the page window to -1, but the total
            // count is still queried in the list branch.
            var outputAsCSV = analyzer.ReqHeader.XslFormat == CsvFormat;
            var req = analyzer.GetClosedProcessesRequest();
            if (outputAsCSV)
            {
                req.Paging.StartRecord = -1;
                req.Paging.NumOfRecord = -1;
            }

            string res = null;

            var repository = new ClosureRepository(analyzer.CustomerName);
            // A TokenFlex chart request gets an aggregated summary instead of rows, and this
            // branch returns the builder's XML without the Transform step.
            if (req.IsTokenFlex && req.IsChart)
            {
                var summary = repository.GetTokenFlexClosuresSummary(req);
                res = XMLBuilder.BuildTokenFlexClosedProcessesSummaryMessage(summary, analyzer.ReqHeader);
            }
            else
            {
                var closures = repository.GetClosuresPerPage(req);
                // The count comes from a separate query on the same request object, so the page
                // and the count use the same filters.
                var totalCount = repository.GetTotalClosuresCount(req);
                res = XMLBuilder.BuildClosedProcessesMessage(closures, totalCount, analyzer.ReqHeader, outputAsCSV, req.IsTokenFlex);
                // The token_flex XSL parameter is the bool's text lower-cased, so the stylesheet
                // receives "true" or "false".
                res = Transform(res, MessageTypes.CLOSED_PROCESSES_RESPONSE, analyzer, new List<KeyValuePair<string, string>>() 
          {
            new KeyValuePair<string, string>("token_flex", req.IsTokenFlex.ToString().ToLower())
          });
            }

            return res;
        }

        ///
        /// GetADUserDetailsRequest
        public static string ProcessGetADUserDetailsRequest(XmlAnalyzer analyzer)
        {
            // A missing analyzer is rejected with ArgumentNullException before the user name is
            // read.
            if (analyzer == default(XmlAnalyzer))
                throw new ArgumentNullException("analyzer");

            var userName = analyzer.GetADUserName();
            // User details come from the customer's user header cache, looked up by the AD user
            // name taken from the request.
            return XMLBuilder.BuildADUserDetailsMessage(GetUserHeaderCache(analyzer).Get(userName)).AsString();
        }

        ///
        /// ServersStatistics2Request
        public static object ProcessServersStatistics2Request(IAnalyzer analyzer, LoginSession loginSession, bool useACL, List<int> deniedServersIds)
        {
            try
            {
                object resp = null;

                // Because && binds tighter than ||, this condition means: ACL is off, or ACL is on
                // with a login session that has a user. Any other case goes to the
                // Invalid_Session_ID error.
                if (useACL && loginSession != null && loginSession.SessionUser != null || !useACL)
                {
                    IList<LicenseServerStatistics> statisticsResults = null;
                    using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName, true))
                    {
                        using (session.BeginTransaction())
                        {
                            var repo = new LicenseServerRepository(analyzer.CustomerName);
                            var configServicesRepo = new LicenseServerConfigurationRequestRepository(analyzer.CustomerName);

                            // A missing request falls back to a default GetLicenseServersRequest,
                            // so the include-disabled and include-deleted options take its default
                            // values.
                            var parameters = analyzer.GetLicenseServersRequest() ?? new GetLicenseServersRequest();
                            statisticsResults = repo.GetLicenseServersStatistics(session, deniedServersIds, parameters.IncludeDisabled, parameters.IncludeDeleted);
                            var newlyAddedServersStatistics = configServicesRepo.GetNewlyAddedServersEmptyStatistics(session);
                            // Servers that exist only as pending configuration requests are
                            // appended with empty statistics, so they still appear in the list.
                            statisticsResults.AddRange(newlyAddedServersStatistics);

                            //Enrich token servers with data which requires extra call to CloudManager
                            if (statisticsResults.Count > 0)
                            {
                                FeaturesStatisticsCache customerFeaturesStatisticsCache = null;
                                IList<string> pendingUnassignedFeaturesVendors = null;
                                IList<string> pendingFamiliesVendors = null;
                                // The token cache and both pending-vendor lists are fetched once,
                                // and only if at least one server is token enabled. Otherwise they
                                // stay null, and the loop reads them only for token-enabled
                                // servers.
                                if (statisticsResults.Any(s => s.IsTokenEnabled))
                                {
                                    var tokenFlexRepo = new TokenFlexRepository(analyzer.CustomerName);

                                    //Fetch data from cache before NH session closes, thus customer can't be deleted between logic actions in this method and data won't be retrieved.
                                    customerFeaturesStatisticsCache = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache;
                                    pendingUnassignedFeaturesVendors = tokenFlexRepo.GetVendorsOfPendingUnassignedFeatures();
                                    pendingFamiliesVendors = tokenFlexRepo.GetVendorsOfPendingFamilies();
                                }

                                foreach (var stat in statisticsResults)
                                {
                                    if (useACL)
                                    {
                                        // Under ACL, each server's admin right is checked against
                                        // a resource id built from its description; for example,
                                        // description Main gives admin_server_Main. Without ACL,
                                        // every listed server is marked administrable.
                                        var serverResourceId = string.Format("admin_server_{0}", stat.ServerDescription);
                                        stat.PermissionToAdministerServer = CheckPermissionAllowed(serverResourceId, loginSession, useACL);
                                    }
                                    else
                                    {
                                        stat.PermissionToAdministerServer = true;
                                    }

                                    if (stat.IsTokenEnabled)
                                    {
                                        var serverVendors = customerFeaturesStatisticsCache.GetVendorsOfLicenseServer(stat.ServerID);
                                        // A token server is flagged when any of its vendors also
                                        // appears in the pending-unassigned-features vendor list
                                        // or the pending-families vendor list; each flag is tested
                                        // separately.
                                        stat.ExistTokenPendingUnassignedFeatures = serverVendors.Intersect(pendingUnassignedFeaturesVendors).Any();
                                        stat.ExistTokenPendingProductFamilies = serverVendors.Intersect(pendingFamiliesVendors).Any();
                                    }
                                }
                            }

                            // Candidate servers are appended after the enrichment loop, so they
                            // get neither the admin permission flag nor the token pending flags.
                            // They are added only when the caller holds
                            // license_servers_show_candidates.
                            if (CheckPermissionAllowed("license_servers_show_candidates", loginSession, useACL))
                            {
                                //collecting pending servers info
                                var candidateServersRiw = repo.GetCandidateServers();
                                statisticsResults.AddRange(candidateServersRiw);
                            }
                        }
                    }

                    // The response is built after the session is disposed, from the list that is
                    // already loaded.
                    resp = ResponseBuilder.BuildServersStatistics2Message(analyzer, statisticsResults, analyzer.ReqHeader);
                }
                else
                {
                    _logger.Error("Cannot perform request because session ID or session user does not exist");
                    resp = ResponseBuilder.BuildErrorMessage(analyzer,
                        MessageErrorCodes.Invalid_Session_ID, "Session does not exist");
                }

                return resp;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Approves a discovered candidate license server. The caller needs the
        /// license_servers_show_candidates permission, and the candidate is found when any of its
        /// hosts matches the request's host name and port. A new enabled server configuration
        /// copied from that candidate is then submitted to the customer's LmsSupervisor. On success
        /// the response is an empty BaseResponse and the candidate is marked modified; every other
        /// outcome returns a SoapBuilder error.
        /// </summary>
        public static BaseResponse ProcessApproveLicenseServer(SoapAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            BaseResponse resp = null;
            if (CheckPermissionAllowed("license_servers_show_candidates", loginSession, useACL))
            {
                resp = new BaseResponse();
                var request = analyzer.Request as ApproveLicenseServerRequest;

                // The candidates are copied into a list only for the existence test; the lookup
                // below queries the live collection again.
                var serverCandidates = CustomerMapper.Map[analyzer.CustomerName].LmsSupervisor.LicenseServerCandidates?.ToList();

                if (!serverCandidates.IsNullOrEmpty() && serverCandidates.Any(c => c.LMHosts.Any(h => h.Hostname == request.Host && h.Port == request.Port)))
                {
                    // SingleOrDefault throws InvalidOperationException if more than one candidate
                    // has a host with this host name and port.
                    var serverCand = CustomerMapper.Map[analyzer.CustomerName].LmsSupervisor.LicenseServerCandidates
                        .Where(c => c.LMHosts.Any(h => h.Hostname == request.Host && h.Port == request.Port)).SingleOrDefault();
                    IList<LicenseServerConfig> servers = new List<LicenseServerConfig>();

                    // Only one App Manager server may be configured, so an App Manager candidate
                    // is refused when one already exists.
                    if (serverCand.LicenseManagerType == "BravaTia App Manager")
                    {
                        var appRepo = new LicenseServerRepository(analyzer.CustomerName);
                        var existsAppMgr = appRepo.IsAppManagerServerExists();
                        if (existsAppMgr)
                        {
                            resp = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Generic_Message,
                                "We detected you already have BravaTia Applications Manager. Only one Applications Manager Server can be configured in this version.");

                            return resp;
                        }
                    }

                    {
                        // ID -1 marks a new server, and the sample rate is fixed at 60. Among the
                        // single-character flags only Enabled is '1'. Hosts are copied from the
                        // candidate as host name and port pairs.
                        servers.Add(
                        new LicenseServerConfig()
                        {
                            ID = "-1",//new license server
                            Description = request.ServerDescription,
                            LmType = serverCand.LicenseManagerType,
                            HasLicenseFile = serverCand.HasLicenseFile,
                            TimeZone = serverCand.TimeZone,
                            SampleRate = 60,
                            IsTriad = '0',
                            ServerSideSampling = '0',
                            RelatedServersExist = '0',
                            ShowAlocations = '0',
                            Enabled = '1',//at UI will be added new license server which is enabled by default
                            IsTokenEnabled = '0',//Not supported yet
                            LMHosts = serverCand.LMHosts.Select(h => new LicenseServerRequest.LMHostRequest() { Hostname = h.Hostname, Port = h.Port }).ToList()
                        });

                        string error;
                        // Configuration changes report failure through the out error string; null
                        // means the change was accepted.
                        CustomerMapper.Map[analyzer.CustomerName].LmsSupervisor.ProcessServerConfigurationChanges(servers, out error);
                        if (error != null)
                        {
                            resp = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Generic_Message, error);
                        }
                        else
                        {
                            //mark it as modified so it can be displayed at next iteration in /licenseservers rendering
                            serverCand.IsModified = true;
                        }
                    }
                }
                else
                {
                    resp = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Generic_Message, $"Can't find license server with host:{request.Host}, port:{request.Port}");
                }
            }
            else
            {
                resp = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Generic_Message,
                    "You don't have permission to approve candidate license server");
            }

            return resp;
        }

        /// <summary>
        /// Removes every candidate that has a host matching the request's host name and port. It
        /// requires the same permission as approval and changes no server configuration.
        /// </summary>
        public static BaseResponse ProcessIgnoreLicenseServer(SoapAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            BaseResponse resp = null;
            if (CheckPermissionAllowed("license_servers_show_candidates", loginSession, useACL))
            {
                resp = new BaseResponse();
                var request = analyzer.Request as IgnoreLicenseServerRequest;

                var serverCandidates = CustomerMapper.Map[analyzer.CustomerName].LmsSupervisor.LicenseServerCandidates;
                if (!serverCandidates.IsNullOrEmpty())
                {
                    // The Where query is deferred, so it is evaluated again against the bag when
                    // Except runs below.
                    var candidateCandWorkingCopy = serverCandidates.Where(c => c.LMHosts.Any(h => h.Hostname == request.Host && h.Port == request.Port));
                    if (!candidateCandWorkingCopy.IsNullOrEmpty())
                    {
                        // The property is replaced with a new ConcurrentBag holding the remaining
                        // candidates. Except is a set operation, so any duplicate entries among
                        // the remainder are also collapsed to one.
                        CustomerMapper.Map[analyzer.CustomerName].LmsSupervisor.LicenseServerCandidates =
                            new ConcurrentBag<LicenseServerBase>(serverCandidates.Except(candidateCandWorkingCopy));
                    }
                    else
                    {
                        resp = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Generic_Message, $"Can't find license server with host:{request.Host}, port:{request.Port}");
                    }
                }
                else
                {
                    // An empty collection and a collection with no match give the same not-found
                    // error.
                    resp = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Generic_Message, $"Can't find license server with host:{request.Host}, port:{request.Port}");
                }
            }
            else
            {
                resp = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Generic_Message,
                    "You don't have permission to ignore candidate license server");
            }

            return resp;
        }

        ///
        /// AdministerHost
        public static string ProcessAdministerHostRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            var res = "";
            // The session rule is the same as in the statistics request: ACL is off, or ACL is on
            // with a session user.
            if (useACL && loginSession != null && loginSession.SessionUser != null || !useACL)
            {
                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName, false))
                {
                    using (var tx = session.BeginTransaction())
                    {
                        var req = analyzer.GetAdminHostRequest();

                        var repo = new LicenseServerRepository(analyzer.CustomerName);
                        // The host is loaded in the same session whose transaction is committed
                        // below.
                        var broker = repo.GetHostById(req.HostID, session);
                        if (broker != null)
                        {
                            var userHasPermissionToAdministerServerLicense = false;
                            if (useACL)
                            {
                                var serverResourceId = string.Format("admin_server_{0}", broker.LicServer.Description);
                                // Permission is checked against admin_server_ followed by the
                                // host's license server description, using the session user's id;
                                // only an explicit Allow permits the action.
                                userHasPermissionToAdministerServerLicense = ResourceManager.ResourcePermitted(serverResourceId, Convert.ToInt32(loginSession.SessionUser.ID), session) == ACLPermissionType.Allow;
                            }
                            else
                            {
                                userHasPermissionToAdministerServerLicense = true;
                            }

                            if (userHasPermissionToAdministerServerLicense)
                            {
                                // The command carries the request's action, the current UTC time,
                                // the host and status NEW, and is handed to the customer's
                                // BrokersMgr.
                                var command = new BrokerLmCommands()
                                {
                                    RequestTime = DateTime.UtcNow,
                                    ParentHost = broker,
                                    Command = req.Action,
                                    ExecutionResult = BrokerCommandExecutionStatus.NEW
                                };

                                CustomerMapper.Map[analyzer.CustomerName].BrokersMgr.AddBrokerCommand(command);
                            }
                            else
                            {
                                _logger.Error(string.Format("User: {0} is not permitted to administer host id: {1}",
                                  loginSession.SessionUser.UserName, req.HostID));

                                res = XMLBuilder.BuildErrorMessage("Action is not permitted");
                            }
                        }
                        else
                        {
                            _logger.Error(string.Format("Host id: {0} does not exist. Cannot perform action", req.HostID));

                            res = XMLBuilder.BuildErrorMessage("Host does not exist");
                        }

                        // An empty res marks the accepted path, because every refusal above has
                        // already filled res with an error; the commit is attempted only on the
                        // accepted path.
                        if (string.IsNullOrEmpty(res))
                        {
                            try
                            {
                                tx.Commit();

                                // The success text is formatted from a resource string with the
                                // action, host name and port.
                                res = XMLBuilder.BuildSuccessMessage(string.Format(Properties.Resources.request_received_msg_host_port, req.Action, broker.Hostname, broker.Port));
                            }
                            catch (Exception ex)
                            {
                                // A failed commit is rolled back, logged with the exception, and
                                // returned as an error naming the action, host and port.
                                tx.Rollback();

                                var errMsg = string.Format("Failed to add command:{0} to broker on host:{1}, port:{2}", req.Action, broker.Hostname, broker.Port);
                                _logger.Error(errMsg, ex);

                                res = XMLBuilder.BuildErrorMessage(errMsg);
                            }
                        }
                    }
                }
            }
            else
            {
                _logger.Error("Cannot perform request because session ID or session user does not exist");

                res = XMLBuilder.BuildErrorMessage("Session does not exist");
            }

            return res;
        }

        ///
        /// WorkstationsList
        public static string ProcessWorkstationListRequest(XmlAnalyzer analyzer)
        {
            var req = analyzer.GetWorkstationListRequest();
            var rep = new ComputerRepository(analyzer.CustomerName);
            // The request's Prefix is passed straight to GetAll, and the list is rendered through
            // the WORKSTATIONS_LIST_RESPONSE transform.
            return Transform(XMLBuilder.BuildWorkstationListMessage(rep.GetAll(req.Prefix)), MessageTypes.WORKSTATIONS_LIST_RESPONSE, analyzer);
        }

        ///
        /// Warning list request
        public static string ProcessWarningListRequest(XmlAnalyzer analyzer, bool useACL)
        {
            // numPercents is the threshold as a whole percentage. When default_trashhold is not
            // configured it is -1, so every feature, even one with no use, exceeds it and is
            // reported.
            int numPercents = GetConfigService(analyzer).GetInt("default_trashhold", -1);
            double usageLoad = 0;
            var stats = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache.GetLicenseServerStatus();
            var warnings = new List<SystemWarning>();

            var repo = new LicenseInUseRepository(analyzer.CustomerName);
            // Each double-user warning is paired with the first status entry whose server and
            // feature names match case-insensitively, and that entry's usage ratio is shown in the
            // warning text.
            var doubleUsers = repo.GetDoubleUserWarning();
            foreach (FeatureWarning wrn in doubleUsers)
            {
                if (stats != null)
                foreach (FeatureStatistics stat in stats)
                {
                    if (stat.Server.ToLower() == wrn.ServerName.ToLower() && stat.FeatureName.ToLower() == wrn.FeatureName.ToLower())
                    {
                        // For example, 45 of 50 licenses in use gives 0.9, which the 0% format
                        // prints as 90%.
                        usageLoad = (double)stat.NumOfLicensesInUse / (double)stat.TotalNumOfLicenses;
                        break;
                    }
                }
                string text = "User: " + wrn.UserName + " is using " + wrn.NumOfSeats.ToString() +
                  " seats of feature " + wrn.FeatureName + " (usage level " + usageLoad.ToString("0%") + ") on workstations: " +
                  wrn.HostsNames;
                warnings.Add(new SystemWarning(text));
            }
            // The double-user loop above also skips stats when the status list is null.
            if (stats != null)
            {
                foreach (FeatureStatistics feature in stats)
                {
                    // usageLoad is reset for each feature, and a feature with no licenses keeps 0
                    // instead of dividing by zero.
                    usageLoad = 0;
                    if (feature.TotalNumOfLicenses > 0)
                    {
                        usageLoad = (double)feature.NumOfLicensesInUse / (double)feature.TotalNumOfLicenses;
                    }

                    // The ratio is scaled to percent before the comparison. With numPercents 80,
                    // 45 of 50 in use gives 90 and raises a warning, while 40 of 50 gives exactly
                    // 80 and does not, because the test is strictly greater.
                    if (usageLoad * 100 > numPercents)
                    {
                        // The label uses the product name when present: feature f with product P
                        // is shown as f (P). A missing product name, or one equal to the feature
                        // name, shows just the feature name.
                        var prodName = feature.ProductName;

                        if (prodName == null)
                            prodName = feature.FeatureName;

                        if (prodName != feature.FeatureName)
                            prodName = $"{feature.FeatureName} ({prodName})";
                        var text = "Feature " + prodName + " on server " + feature.Server + " reached usage level of " + usageLoad.ToString("0%");
                        warnings.Add(new SystemWarning(text));
                    }
                }
            }
            return Transform(XMLBuilder.BuildWarningListMessage(warnings), MessageTypes.WARNING_LIST_RESPONSE, analyzer);
        }

        ///
        /// Agent Manifest request
        public static string ProcessAgentManifestRequest(XmlAnalyzer analyzer, string jalderenVer)
        {
            // When automatic agent updates are off, the response is an empty string rather than an
            // error.
            var res = "";

            var configService = GetConfigService(analyzer);

            var use_auto_updates = configService.GetBool("agent_use_automatic_updates", false);
            if (use_auto_updates)
            {
                var pathManifest = configService.Get("agent_manifest_path");
                var jalderenAgentMSI = configService.Get("agent_msi_location");

                var reqDetails = analyzer.GetManifestRequest();

                // The manifest at the configured path supplies the agent version for the MSI
                // package name given in the request.
                var agentManifest = new AgentManifestReader(pathManifest);
                var agentVer = agentManifest.GetVersion(reqDetails.MsiPackageName);
                // new Version throws if either version string is null or not in version format.
                var serverVersion = new Version(jalderenVer);
                var agentVersion = new Version(agentVer);
                // Major, minor and build are compared in order as a version, e.g. 4.2.0 is newer
                // than 3.12.0. The revision part is ignored.
                var serverVerInteger = serverVersion.Build < 0 ? new Version(serverVersion.Major, serverVersion.Minor) : new Version(serverVersion.Major, serverVersion.Minor, serverVersion.Build);
                var agentVerInteger = agentVersion.Build < 0 ? new Version(agentVersion.Major, agentVersion.Minor) : new Version(agentVersion.Major, agentVersion.Minor, agentVersion.Build);

                if (serverVerInteger < agentVerInteger)
                {
                    res = XMLBuilder.BuildErrorMessage("New agent version (" + agentVersion.ToString()
                        + ") is bigger than server version (" + serverVersion.ToString() + "). Agent can not be updated");

                    return res;
                }

                // On success, the manifest response carries the agent version string as read from
                // the manifest, together with the configured MSI location.
                res = XMLBuilder.BuildAgentManifestMessage(agentVer, jalderenAgentMSI);
            }

            return res;
        }
    }
}
