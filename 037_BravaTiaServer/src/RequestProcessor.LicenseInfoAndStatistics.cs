/*
 * Answers client requests about licenses, denials, open sessions, data cleanup, license removal,
 * workstation status, usage statistics, product lists and user license activity. Each handler
 * reads a typed request from the analyzer and queries either a repository built for
 * analyzer.CustomerName or the per-customer caches and managers reached through
 * CustomerMapper.Map. Handlers taking an XmlAnalyzer build an XML string with XMLBuilder and
 * mostly pass it through Transform with a message type. Handlers taking an IAnalyzer return
 * whatever ResponseBuilder produces. When ReqHeader.XslFormat equals CsvFormat, paging fields are
 * overwritten with -1 and total counts and per-row flags are skipped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using log4net;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;
using SeltaNo.Shared.LicenseServerPlugin;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        #region DenialMessageTypeList methods

        /// <summary>
        /// Builds the list of denial message types without reading any request data from the
        /// analyzer, then transforms it for the caller's output format.
        /// </summary>
        internal static string ProcessDenialMessageTypeListRequest(XmlAnalyzer analyzer, bool isLightVersion)
        {
            var xml = XMLBuilder.DenialMessageTypeList();
            return Transform(xml, MessageTypes.DenialMessageTypeList, analyzer);
        }

        #endregion

        #region RecentLicensesDenials methods

        /// <summary>
        /// Live-monitoring installations get an error message instead of data. Otherwise the denial
        /// repository filters recent denials by the request and by the given server IDs.
        /// </summary>
        public static string ProcessRecentLicensesDenialsRequest(XmlAnalyzer analyzer, bool isLiveMonitoringVersion, IList<int> deniedServersIds)
        {
            if (isLiveMonitoringVersion)
            {
                return XMLBuilder.BuildErrorMessage("This feature is available only at the full version of BravaTia");
            }
            
            RecentLicensesDenialsRequest request = analyzer.GetRecentLicensesDenialsRequest();
            var rep = new DenialRepository(analyzer.CustomerName);
            var recentLicensesDenials = rep.GetRecentLicensesDenials(request, deniedServersIds);
            return Transform(XMLBuilder.BuildRecentLicensesDenialMessage(recentLicensesDenials), MessageTypes.RecentLicensenDenialsMessage, analyzer);
        }

        #endregion

        #region License Server Info methods

        /// <summary>
        /// Reads license server status for the given server IDs from the customer's feature
        /// statistics cache rather than the database, then wraps it with the request header before
        /// transforming.
        /// </summary>
        public static string ProcessLicenseInfoRequest(XmlAnalyzer analyzer, List<int> serversIds)
        {
            var xml = XMLBuilder.BuildLicenseServerInfoMessage(CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache.GetLicenseServerStatus(serversIds),
                analyzer.ReqHeader);
            return Transform(xml, MessageTypes.LicenseServerInfo, analyzer);
        }

        public static object ProcessLicenseInfo2Request(IAnalyzer analyzer, List<int> serversIds)
        {
            // CSV exports are detected by the requested XSL format; the same check drives the
            // paging reset and the last argument of GetLicenses.
            bool isCsvRequest = analyzer.ReqHeader.XslFormat == RequestProcessor.CsvFormat;

            LicenseInfoRequest request = analyzer.GetLicenseInfo2Request();
            if (isCsvRequest)
            {
                // For CSV the client's paging window is replaced with -1 in both fields.
                // PagingData must be non-null here, since it is written without a check.
                request.BaseInfo.PagingData.StartRecord = -1;
                request.BaseInfo.PagingData.NumOfRecord = -1;
            }

            // The third argument is true only for non-CSV requests, so the cache gets a different
            // flag for exports than for paged screens.
            var response = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache
                .GetLicenses(request, serversIds, !isCsvRequest);
                
            var resp = ResponseBuilder.BuildLicenseServerInfo2Message(analyzer, response.Features, response.TotalCount,
                isCsvRequest, request.BaseInfo.PagingData);
            return resp;
        }

        #endregion

        #region Currently consumed licenses methods

        public static string ProcessActiveProductsRequest(XmlAnalyzer analyzer, List<int> serversIds)
        {
            // Fails fast on a null analyzer, before the request or repository are touched.
            if (analyzer == null) throw new ArgumentNullException("analyzer");

            var request = analyzer.GetActiveProductsAgentRequest();
            var rep = new LicenseInUseRepository(analyzer.CustomerName);
            // Licenses in use are fetched per server for the given server IDs, filtered by the
            // agent request.
            var licences = rep.GetByServerPort(serversIds, request);
               
            return Transform(XMLBuilder.BuildActiveProductsInfoMessage(licences, analyzer.ReqHeader), MessageTypes.ActiveProductsInfo, analyzer);
        }

        public static object ProcessActiveProducts2Request(IAnalyzer analyzer, List<int> serversIds, bool useACL, LoginSession session)
        {
            bool isCsvRequest = analyzer.ReqHeader.XslFormat == RequestProcessor.CsvFormat;
            var reqBase = analyzer.GetCCLRequest();
            // Unlike the license info handler, the paging reset is skipped when PagingData is
            // null, so a CSV request without paging data keeps no paging at all.
            if (isCsvRequest && reqBase.BaseInfo.PagingData != null)
            {
                reqBase.BaseInfo.PagingData.StartRecord = -1;
                reqBase.BaseInfo.PagingData.NumOfRecord = -1;
            }

            //get the user id by the sessionID
            var userID = (useACL && session != null && session.SessionUser != null && session.SessionUser.ID != null) ? session.SessionUser.ID.Value : -1;
            // The user ID is -1 when ACL is off or the session has no user with an ID; the
            // permissions helper receives that -1 together with useACL.
            var activeProcessesPermissions = PermissionsHelper.Instance.GetActiveProductsPanelPermissions(useACL, userID);

            var licenseServerRepository = new LicenseServerRepository(analyzer.CustomerName, null);
            var repo = new LicenseInUseRepository(analyzer.CustomerName);
            // Rows come back already limited to one page and filtered by the panel permissions
            // computed above.
            var licences = repo.GetActiveProductsPerPage(serversIds, reqBase, activeProcessesPermissions);
            
            // Stays 0 for CSV exports and for requests that exclude the total count, and is passed
            // on like that to the response builder.
            long totalCount = 0;
            if (!isCsvRequest)
            {
                // A null PagingData counts as not excluding the total, because null != true; only
                // an explicit true skips the flags and the count.
                if (reqBase.BaseInfo.PagingData?.ExcludeTotalCount != true)
                {
                    // Each row is enriched on its own; an exception in one row is logged and
                    // clears that row's two action flags without stopping the other rows.
                    licences.ToList().ForEach(l =>
                    {
                        try
                        {
                            // Closing the application is first allowed only outside SaaS mode,
                            // with the active agent licensed, nothing borrowed, the agent user
                            // online and a user name not containing "reserved" in any letter case.
                            l.CloseAppEnabled = !CustomerMapper.SaasMode &&
                                                BravaTia.Server.Logic.Licensing
                                                    .BravaTiaLicensingManager.Instance(analyzer.CustomerName)
                                                    .IsActiveAgentLicensed
                                                && l.Borrowed == 0
                                                && l.IsAgentUserOnline
                                                && l.UserName.IndexOf("reserved", StringComparison.OrdinalIgnoreCase) < 0;

                            // A row that passed the first test is narrowed further: it needs at
                            // least one monitored process for its session that is enabled and
                            // whose release method is not dont_release.
                            if (l.CloseAppEnabled)
                            {
                                var monitoredProcesses =
                                    CustomerMapper.Map[analyzer.CustomerName].UsageProcessService.GetMonitoredProcesses(l.SessionID);

                                if (!monitoredProcesses.IsNullOrEmpty())
                                {
                                    var monitoredList = CustomerMapper.Map[analyzer.CustomerName].MonitoredProcesses.GetByNames(monitoredProcesses.ToArray());
                                    l.CloseAppEnabled = monitoredList.Any(p => p.Enabled.IsOne() && p.ReleaseMethod != LicenseReleaseMethod.dont_release);
                                }
                                else
                                {
                                    // A session with no monitored processes can never offer
                                    // closing the application.
                                    l.CloseAppEnabled = false;
                                }
                            }

                            // Only when a server plugin exists for the row's license server does
                            // its SupportsLicenseRemoval setting overwrite the flag; otherwise the
                            // row keeps the value it arrived with.
                            if (LMPluginsManager.Instance[analyzer.CustomerName]
                                    .GetServerPlugin(l.LicenseServerId) != null)
                                l.RemoveLicenseEnabled = LMPluginsManager.Instance[analyzer.CustomerName].GetServerPlugin(l.LicenseServerId)
                                    .Config.SupportsLicenseRemoval;

                            // The grace period before removal is allowed is 15 minutes for the
                            // "MLM" vendor and 5 minutes for all others, measured
                            // against the license manager's start time in UTC.
                            var timePass = l.Vendor == "MLM" ? 15 : 5;
                            // Removal also needs no borrowing, no "reserved" user and a start time
                            // old enough. Example: start 10:00 UTC, now 10:10; for vendor "MLM"
                            // 10:10 minus 15 is 09:55, before 10:00, so false; for others 10:05 is
                            // after 10:00, so true.
                            l.RemoveLicenseEnabled = l.RemoveLicenseEnabled && l.Borrowed == 0
                                                     && l.UserName.IndexOf("reserved",
                                                         StringComparison.OrdinalIgnoreCase) < 0
                                                     && DateTime.UtcNow.AddMinutes(-timePass) >= l.LmStartTimeUTC;

                            // Looks up the project usage count once per row by session ID, so a
                            // page of N rows costs N extra queries.
                            l.ProjectsSessionsCount = repo.GetProjectsUsageCount(l.SessionID);
                        }
                        catch (Exception exc)
                        {
                            // The failure is logged with the exception and both flags are cleared
                            // for this row only.
                            _logger.Error("Error setting remove permissions", exc);
                            l.CloseAppEnabled = false;
                            l.RemoveLicenseEnabled = false;
                        }
                    });

                    // The total is counted with the same servers and request but without the
                    // permissions object used for the page.
                    totalCount = repo.GetTotalActiveProducts(serversIds, reqBase);
                }
            }

            // The user's ACL state and session go to the response builder along with the page,
            // total and paging data.
            var resp = ResponseBuilder.BuildActiveProductsInfo2Message(analyzer, licences, totalCount, analyzer.ReqHeader,
                isCsvRequest, useACL, session, reqBase.BaseInfo.PagingData);
            return resp;
        }

        public static object ProcessCurrentlyConsumedRequest(IAnalyzer analyzer, List<int> serversIds, bool useACL, LoginSession session)
        {
            // Serves the same panel as the previous handler but reads sessions from the
            // open-sessions cache instead of the license-in-use repository.
            bool isCsvRequest = analyzer.ReqHeader.XslFormat == RequestProcessor.CsvFormat;

            var request = analyzer.GetCCLRequest();
            if (isCsvRequest && request.BaseInfo.PagingData != null)
            {
                request.BaseInfo.PagingData.StartRecord = -1;
                request.BaseInfo.PagingData.NumOfRecord = -1;
            }

            // Same user ID rule as above: -1 unless ACL is on and the session carries a user ID.
            var userID = (useACL && session != null && session.SessionUser != null && session.SessionUser.ID != null) ? session.SessionUser.ID.Value : -1;
            var activeProcessesPermissions = PermissionsHelper.Instance.GetActiveProductsPanelPermissions(useACL, userID);

            // The cache computes the total count only for non-CSV requests that do not exclude it.
            // Missing PagingData is treated as not excluding the total count.
            var result = OpenSessionsCache.Create(analyzer.CustomerName, _logger).GetActiveProductsPerPage(serversIds, request, activeProcessesPermissions,
                !isCsvRequest && request.BaseInfo.PagingData?.ExcludeTotalCount != true);

            var repo = new LicenseInUseRepository(analyzer.CustomerName);
            // The per-row flags are set under exactly the same condition that made the cache
            // compute the total count.
            if (!isCsvRequest && request.BaseInfo.PagingData?.ExcludeTotalCount != true)
            {
                result.Sessions.ToList().ForEach(l =>
                {
                    try
                    {
                        // Here closing the application skips the agent licensing and online checks
                        // but excludes rows whose license server type is the unmanaged type.
                        l.CloseAppEnabled = !CustomerMapper.SaasMode &&
                            l.LicenseServerType != LMPluginsManager.LicenseServerTypeUnmanaged.Type &&
                                                l.Borrowed == 0
                                                && l.UserName.IndexOf("reserved",
                                                        StringComparison.OrdinalIgnoreCase) < 0;

                        // As above, the plugin's SupportsLicenseRemoval setting only replaces the
                        // flag when a plugin is found for the row's server.
                        if (LMPluginsManager.Instance[analyzer.CustomerName].GetServerPlugin(l.LicenseServerId) != null)
                            l.RemoveLicenseEnabled = LMPluginsManager.Instance[analyzer.CustomerName].GetServerPlugin(l.LicenseServerId)
                            .Config.SupportsLicenseRemoval;

                        // The waiting period is a fixed 5 minutes for every vendor: a start time
                        // of 10:00 UTC allows removal from 10:05 UTC on.
                        l.RemoveLicenseEnabled = l.RemoveLicenseEnabled && l.Borrowed == 0
                            && l.UserName.IndexOf("reserved", StringComparison.OrdinalIgnoreCase) < 0
                            && DateTime.UtcNow.AddMinutes(-5) >= l.LmStartTimeUTC;

                        l.ProjectsSessionsCount = 25;
                    }
                    catch (Exception exc)
                    {
                        // A failing row is logged and its removal flag cleared; the loop goes on
                        // with the next row.
                        _logger.Error("Error setting remove permissions", exc);

                        l.RemoveLicenseEnabled = false;
                    }
                });
            }

            // TotalCount comes from the cache result and reflects the flag passed to
            // GetActiveProductsPerPage.
            var resp = ResponseBuilder.BuildActiveProductsInfo2Message(analyzer, result.Sessions, result.TotalCount, analyzer.ReqHeader,
                isCsvRequest, useACL, session, request.BaseInfo.PagingData);
            return resp;
        }

        #endregion

        #region Cleanup & Datacleanup

        public static string ProcessCleanupDataRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            // Starts from a generic failure message, so any branch that does not replace it
            // returns that text.
            string resp = XMLBuilder.BuildErrorMessage(
                    "Failed to execute the Cleanup process. Please go to the log for more details");

            // Requires the "delete_history" permission for the session, checked according to
            // useACL.
            if (CheckPermissionAllowed("delete_history", loginSession, useACL))
            {
                var request = analyzer.GetCleanupDataRequest();
                if (request == null)
                {
                    // An unreadable request is logged and reported without touching the cleanup
                    // repository.
                    _logger.Error("Failed to process cleanup request");
                    resp = XMLBuilder.BuildErrorMessage("Failed to process the cleanup request");
                }
                else
                {
                    var dataCleanupRepository = new DataCleanupRepository(analyzer.CustomerName);

                    // Only one cleanup per process type may run at a time, and process names must
                    // be unique; either conflict stops the request before anything starts.
                    if (dataCleanupRepository.CheckProcessWithSameTypeIsRunning(request.ProcessType))
                    {
                        resp = XMLBuilder.BuildErrorMessage("Another process with the same cleanup category is currently running. Please wait for it to complete and try again.");
                    }
                    else if (!dataCleanupRepository.CheckProcessNameUnique(request.ProcessName))
                    {
                        resp = XMLBuilder.BuildErrorMessage("Process name is not unique. Please enter a different name and try again");
                    }
                    else
                    {
                        // The login user is recorded only when ACL is active; otherwise it is
                        // null.
                        request.LoginUser = useACL ? loginSession.SessionUser.UserName : null;
                        CustomerMapper.Map[analyzer.CustomerName].CleanupMgr.CleanData(request);
                        // Success is reported as soon as CleanData returns, with a message saying
                        // the process has started.
                        resp = XMLBuilder.BuildSuccessMessage("Cleanup process started");
                    }
                }
            }
            else
            {
                // The denial is logged with the session's user name before the error message is
                // returned.
                _logger.Error(string.Format("User {0} does not have permissions to execute the cleanup process.", loginSession.SessionUser.UserName));
                resp = XMLBuilder.BuildErrorMessage("You do not have permissions to execute the cleanup process.");
            }

            return resp;
        }

        public static string ProcessGetDataCleanupProgressStatusRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            var request = analyzer.GetCleanupMonitoringRequest();

            var dataCleanupRepository = new DataCleanupRepository(analyzer.CustomerName);

            List<DataCleanup> list;

            // A request naming a process returns just that process; a null request or an empty
            // name returns every cleanup record.
            if (request != null && string.IsNullOrEmpty(request.ProcessName) == false)
            {
                list = new List<DataCleanup>();
                // The name lookup result is added as is, so the list always has exactly one entry
                // in this branch.
                var dat = dataCleanupRepository.GetByName(request.ProcessName);
                list.Add(dat);
            }
            else
            {
                list = dataCleanupRepository.GetAll().ToList();
            }

            // The monitoring response is built directly and, unlike most handlers here, is not
            // passed through Transform.
            return XMLBuilder.BuildCleanupMonitoringResponse(list, analyzer.ReqHeader);
        }

        #endregion

        #region Package Licenses

        public static object ProcessPackageLicensesRequest(IAnalyzer analyzer)
        {
            // Reads the package ID and obsolete flag from the request and asks the statistics
            // cache for that package's licenses.
            var request = analyzer.GetPackageLicensesRequest();
            var features = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache.GetPackageLicenses(request.PackageID, request.IncludeObsolete);
            return ResponseBuilder.BuildPackageLicensesMessage(analyzer, features);
        }
        #endregion

        #region Remove License
        public static string ProcessRemoveLicenseRequest(XmlAnalyzer analyzer)
        {
            var response = "";
            // A null request leads to a null license below and falls through to the generic
            // analysis error.
            var request = analyzer.GetRemoveLicenseRequest();

            var LicenseInUseRepository = new LicenseInUseRepository(analyzer.CustomerName);
            // The license in use is found by product name, license server name and the numeric
            // handle; Handle goes through Convert.ToInt32, which throws on a non-numeric string.
            var licenseInUse = request != null
                ? LicenseInUseRepository.GetByNameServerHandle(request.ProductName, request.LicenseServerName, Convert.ToInt32(request.Handle))
                : null;

            if (licenseInUse != null)
            {
                // Removal is delegated to the customer's LmUtils; its Succeded flag selects a
                // success or error message carrying its own text.
                var removalResponse =
                        CustomerMapper.Map[analyzer.CustomerName].LmUtils.RemoveLicense(licenseInUse);

                if (removalResponse != null)
                {
                    if (removalResponse.Succeded)
                    {
                        response = XMLBuilder.BuildSuccessMessage(removalResponse.Message);
                    }
                    else
                    {
                        response = XMLBuilder.BuildErrorMessage(removalResponse.Message);
                    }
                }
                else
                {
                    // When no removal response comes back, the error lists the user, workstation,
                    // feature and server description of the license that was found.
                    response = XMLBuilder.BuildErrorMessage($@"Problem in license removal for user:{licenseInUse.LicenseUser.UserName}, workstation:{ licenseInUse.Workstation} ,feature:{licenseInUse.ParentLicense.Name}, server:{licenseInUse.ParentLicense.ParentServer.Description} ");
                }
            }
            else if (request != null)
            {
                // The request was readable but no matching license in use exists.
                response = XMLBuilder.BuildErrorMessage($"Cannot find license: {request.ProductName} on server: {request.LicenseServerName}");
            }
            else
            {
                response = XMLBuilder.BuildErrorMessage($"Error analyzing license removal request");
            }
            return response;
        }
        #endregion

        #region Get Workstations Permissions

        public static string ProcessGetWorkstationsPermissions(XmlAnalyzer analyzer)
        {
            // Workstation permissions depend only on the customer name; no request fields are
            // read.
            return XMLBuilder.BuildWorkstationsPermissionsMessage(analyzer.CustomerName);
        }

        #endregion

        #region WorkstationsStatus methods

        public static string ProcessWorkstationsStatus3Request(XmlAnalyzer analyzer, bool isLiveMonitoringVersion)
        {
            // Rejects a null analyzer first, then live-monitoring installations, before the try
            // block starts.
            if (analyzer == null) throw new ArgumentNullException("analyzer");
            if (isLiveMonitoringVersion)
            {
                return XMLBuilder.BuildErrorMessage("This feature is available only at the full version of BravaTia");
            }

            string result;

            // Every exception from reading the request to transforming is caught, logged and
            // turned into one generic error message.
            try
            {
                bool isCsvRequest = analyzer.ReqHeader.XslFormat == RequestProcessor.CsvFormat;

                var request = analyzer.GetWorkstationsStatus3Request();
                // CSV exports drop paging by setting both fields to -1, and below their count is
                // left null instead of being queried.
                if (isCsvRequest)
                {
                    request.Paging.StartRecord = -1;
                    request.Paging.NumOfRecord = -1;
                }

                // The query runs through a query executor created for this customer; entries and
                // count are two separate executions of the same request.
                var query = new WorkstationStatusQuery(QueryExecutor.Create(SessionProducer.Instance, analyzer.CustomerName));
                var entries = query.Execute(request);
                int? count = isCsvRequest ? (int?)null : query.ExecuteCount(request);

                result = XMLBuilder
                    .BuildWorkstationsStatus3Message(entries, count, analyzer.ReqHeader).AsString();

                // The untransformed XML is written to the debug log before Transform changes it.
                _logger.Debug("XML before transforming: " + result);

                result = Transform(result, MessageTypes.WorkstationsStatus, analyzer);
            }
            catch (Exception exc)
            {
                _logger.Error("Failed to get workstations status", exc);
                result = XMLBuilder.BuildErrorMessage("Failed to get workstations status");
            }

            return result;
        }

        #endregion

        #region Statistics methods

        public static string ProcessStatistics2Request(XmlAnalyzer analyzer)
        {
            string result;

            var reqBase = analyzer.GetStatisticsRequest2();
            // Without time zone data the statistics reply is fixed at 0 users, 0 utilization and
            // -1 for both day values; the day lookup needs a time zone.
            if (analyzer.ReqHeader.TimeZoneData == null)
            {
                result = XMLBuilder.BuildStatisticsMessage2(0, 0, -1, -1);
            }
            else
            {
                double UsersCounted = 0;
                double worked = 0;

                //get the performance for one hour, as defined by the time of observation
                var customerGeneralStatisticsPerHour = new GeneralStatisticsPerHourRepository(analyzer.CustomerName);
                // The request time is cut to the start of its hour and moved back one hour, giving
                // the last full hour. Example: 14:37 UTC becomes 14:00, then 13:00.
                var roundedDate = new DateTime(reqBase.RequestTimeUTC.Year, reqBase.RequestTimeUTC.Month, reqBase.RequestTimeUTC.Day,
                    reqBase.RequestTimeUTC.Hour, 0, 0);
                roundedDate = roundedDate.AddHours(-1);

                var usageHour = customerGeneralStatisticsPerHour.GetByTime(roundedDate);
                if (usageHour != null)
                {
                    UsersCounted = usageHour.UsersCount;
                    // A stored ActualDays of -99 turns the hour's utilization into -1 instead of
                    // the stored value; with no stored hour both values stay 0.
                    if (usageHour.ActualDays == -99)
                    {
                        worked = -1;
                    }
                    else
                    {
                        worked = usageHour.Utilization;
                    }
                }

                //get the performance for a whole day, as defined during the working hours
                double UsersCountedDay = 0;
                double workedDay = 0;
                // The weekday and its work hours are looked up in the caller's local time, not in
                // UTC.
                var dateToUse = TimeZoneInfo.ConvertTimeFromUtc(reqBase.RequestTimeUTC, analyzer.ReqHeader.TimeZoneData);
                var weekDayRepository = new JALDERENWeekDayRepository(analyzer.CustomerName);
                var weekDay = weekDayRepository.GetWeekDayData(dateToUse);

                if (weekDay.IsWorkDay == '1')
                {
                    // Work hours are built as local midnight plus the weekday's start and end
                    // offsets, then converted to UTC. Example: 08:00 to 17:00 in a UTC+2 zone
                    // gives 06:00 to 15:00 UTC.
                    var startTime = new DateTime(dateToUse.Year, dateToUse.Month, dateToUse.Day, 0, 0, 0);
                    startTime = startTime.Add(weekDay.GetStartTime());

                    var endTime = new DateTime(dateToUse.Year, dateToUse.Month, dateToUse.Day, 0, 0, 0);
                    endTime = endTime.Add(weekDay.GetEndTime());

                    var startTimeUtc = TimeZoneInfo.ConvertTimeToUtc(startTime, analyzer.ReqHeader.TimeZoneData);
                    var endTimeUtc = TimeZoneInfo.ConvertTimeToUtc(endTime, analyzer.ReqHeader.TimeZoneData);

                    IList<GeneralStatisticsPerHour> usageDay =
                        customerGeneralStatisticsPerHour.GetByTimeRange(startTimeUtc, endTimeUtc);

                    // An empty or null result leaves both day values at 0, which differs from the
                    // -1 used for non-working days.
                    if (usageDay != null
                        && usageDay.Count > 0)
                    {
                        foreach (var day in usageDay)
                        {
                            UsersCountedDay += day.UsersCount;
                            workedDay += day.Utilization;
                        }

                        // Day values are plain means over the hourly rows. Example: users 4, 6 and
                        // 8 over three hours give 6.
                        UsersCountedDay = UsersCountedDay / usageDay.Count;
                        workedDay = workedDay / usageDay.Count;

                        // If any hour in the range carries ActualDays -99, the whole day's
                        // utilization becomes -1, even though the user average is kept.
                        if (usageDay.Any(s => s.ActualDays == -99))
                        {
                            workedDay = -1;
                        }

                        _logger.Debug(string.Format("Average Users Count: {0} Average Efficiency: {1} for {2}",
                            UsersCountedDay, workedDay, dateToUse.ToString("G")));
                    }
                }
                else
                {
                    // A day whose IsWorkDay character is not '1' reports -1 for both day values
                    // and logs the day name.
                    UsersCountedDay = -1;
                    workedDay = -1;
                    _logger.Debug(string.Format("{0} is in {1}. Not a work day. Day statistics will not be computed", dateToUse.ToString("G"), weekDay.DayName));
                }

                result = XMLBuilder.BuildStatisticsMessage2(UsersCounted, worked, UsersCountedDay, workedDay);
            }

            // Both branches, including the no-time-zone reply, go through the same statistics
            // transform.
            result = Transform(result, MessageTypes.Statistics, analyzer);
            return result;
        }

        #endregion

        #region ProjectsList methods

        internal static object ProcessProjectsListRequest(IAnalyzer analyzer)
        {
            var projectRepository = new ProjectRepository(analyzer.CustomerName, null);
            var req = analyzer.GetProjectsListRequest();

            IList<Project> projectsList = null;

            int file_control_session_id;
            // The repository returns the file control session ID through an out parameter, and it
            // is passed on to the response builder.
            projectsList = projectRepository.GetProjectsList(req, out file_control_session_id);

            return ResponseBuilder.BuildProjectsListMessage(analyzer, projectsList, analyzer.ReqHeader, file_control_session_id);
        }

        #endregion
        #region Product & Features methods

        public static string ProcessProductsListRequest2(XmlAnalyzer analyzer, List<int> serversIds)
        {
            var reqBase = analyzer.GetProductsListRequest();

            var repository = new LicenseRepository(analyzer.CustomerName);
            // The product list passes the description column name as the second argument, while
            // the features list below passes the inventory name column; all other arguments are
            // the same.
            var response = XMLBuilder.BuildProductsListMessage(
                repository.GetFeaturesList(reqBase.Prefix,
                "jalderen_features_description_lut.DESCRIPTION",
                reqBase.Servers,
                reqBase.Vendors,
                reqBase.IncludeObsolete,
                serversIds,
                reqBase.LicenseTypes,
                reqBase.AdditionalKey,
                reqBase.GetNamesOnly));

            return Transform(response, MessageTypes.ProductsList, analyzer);
        }

        public static string ProcessFeaturesListRequest(XmlAnalyzer analyzer, List<int> serversIds)
        {
            var reqBase = analyzer.GetProductsListRequest();

            // With GetNNUOnly set, the license types are limited to NodeLocked and
            // ConcurrentNamedUser. A null list becomes both types; a given list with neither
            // becomes empty and is not refilled.
            if (reqBase.GetNNUOnly)
            {
                reqBase.LicenseTypes = reqBase.LicenseTypes?.Where(l => l == LicenseTypes.NodeLocked || l == LicenseTypes.ConcurrentNamedUser).ToList();
                if (reqBase.LicenseTypes == null)
                {
                    reqBase.LicenseTypes = new List<LicenseTypes>();
                    reqBase.LicenseTypes.Add(LicenseTypes.NodeLocked);
                    reqBase.LicenseTypes.Add(LicenseTypes.ConcurrentNamedUser);
                }
            }

            var repository = new LicenseRepository(analyzer.CustomerName);
            var response = XMLBuilder.BuildProductsListMessage(
                repository.GetFeaturesList(reqBase.Prefix,
                "jalderen_license_inventory.NAME",
                reqBase.Servers,
                reqBase.Vendors,
                reqBase.IncludeObsolete,
                serversIds,
                reqBase.LicenseTypes,
                reqBase.AdditionalKey,
                reqBase.GetNamesOnly));

            return Transform(response, MessageTypes.ProductsList, analyzer);
        }

        #endregion

        #region UserUsage methods

        public static object ProcessUserUsage2Request(IAnalyzer analyzer, bool isLiveMonitoringVersion,
            List<int> deniedServersIds, bool useACL, LoginSession session)
        {
            // Live-monitoring installations get a FullVersionOnlyFeature error object instead of
            // data.
            if (isLiveMonitoringVersion)
            {
                string errorMsg = "This feature is available only at the full version of BravaTia";
                return ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.FullVersionOnlyFeature, errorMsg);
            }

            bool isCsvRequest = analyzer.ReqHeader.XslFormat == RequestProcessor.CsvFormat;

            var request = analyzer.GetUserUsageRequest();
            // A start time later than the current UTC time is rejected with InvalidStartTime
            // before any query runs.
            if (request.StartTimeUTC > DateTime.UtcNow)
            {
                string errorMsg = "Start Time can not be in future time";
                return ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.InvalidStartTime, errorMsg);
            }
            // As elsewhere, CSV exports overwrite both paging fields with -1; PagingData is
            // assumed present here.
            if (isCsvRequest)
            {
                request.BaseInfo.PagingData.StartRecord = -1;
                request.BaseInfo.PagingData.NumOfRecord = -1;
            }

            // With nested groups each requested group is followed by its descendants. Example:
            // groups [A, B] where B is under A give A, A's descendants (including B), then B and
            // its descendants, so IDs can repeat.
            if (request.ConsiderNestedGroups && !request.GroupIDs.IsNullOrEmpty())
            {
                var userGroupRepository = new GroupRepository(analyzer.CustomerName);
                var includedGroupIds = new List<int>();
                foreach (var groupId in request.GroupIDs)
                {
                    includedGroupIds.Add(groupId);
                    includedGroupIds.AddRange(userGroupRepository.GetGroupDescendantIDS(groupId).OrEmpty());
                }
                request.GroupIDs = includedGroupIds;
            }

            var repo = new LicenseInUseRepository(analyzer.CustomerName);
            // User ID is -1 unless ACL is on and the session has a user ID; the license activity
            // permissions are derived from it.
            var userID = (useACL && session != null && session.SessionUser != null && session.SessionUser.ID != null) ? session.SessionUser.ID.Value : -1;
            var licenseActivityPermissions = PermissionsHelper.Instance.GetLicenseActivityPanelPermissions(useACL, userID);
            var licences = repo.GetLicenseActivityPerPage(deniedServersIds, request, licenseActivityPermissions);
            
            // Project counts are filled only for non-CSV requests with at least one row and only
            // when the analyzer is not a SoapAnalyzer.
            if (!isCsvRequest && licences != null && licences.Count > 0
                && !((analyzer is SoapAnalyzer)))//in that case we don't need the projects count
            {
                var userUsageIds = licences.Select(u => u.ID).ToList();
                var projectsCountList = repo.GetProjectsUsageCount(userUsageIds);

                foreach (var item in projectsCountList)
                {
                    // Single throws unless exactly one row on the page has the ID, so each count
                    // must match exactly one row.
                    licences.Where(r => r.ID == item.ID).Single().ProjectsSessionsCount = item.Count;
                }
            }

            long totalCount = 0;
            if (!isCsvRequest)
            {
                // On the first page a short result is its own total. Example: page size 50,
                // StartRecord 0 and 12 rows give 12 without a count query. A null paging value
                // makes the comparison false and the repository count runs.
                if (licences != null && licences.Count < request.BaseInfo?.PagingData?.NumOfRecord
                    && request.BaseInfo?.PagingData?.StartRecord == 0)
                {
                    totalCount = licences.Count;
                }
                else
                {
                    totalCount = repo.GetTotalLicenseActivityCount(deniedServersIds, request);
                }
            }

            // The response also gets the work-hours flag and the request's time range together
            // with ACL state and session.
            return ResponseBuilder.BuildLicensesActivityMessage(analyzer, licences, totalCount, analyzer.ReqHeader,
                request.ConsiderWorkHours, isCsvRequest, request.StartTimeUTC, request.EndTimeUTC, useACL, session);
        }
        #endregion
    }
}
