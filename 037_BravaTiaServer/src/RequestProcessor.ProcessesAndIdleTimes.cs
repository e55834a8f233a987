/*
 * Serves client XML requests for monitored-process features, per-user display settings, broker
 * removal, project configuration, license manager availability and per-session idle times. Most
 * handlers parse the request through the XmlAnalyzer and work through a repository built for
 * analyzer.CustomerName. Process and project configuration handlers first check the
 * configuration_form_update permission. Handlers return an XMLBuilder success, data or error
 * string and mostly turn exceptions into error messages. Feature and project-setting writers mark
 * a last-update time only after the change succeeds. Availability requests clamp the window and
 * pad each host's uptime with unavailable spans, while idle-time requests trim idle intervals to
 * the session end before deriving the timeline, hours and percentage.
 */
using CsvHelper;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;

namespace BravaTia.Server
{
    /// <summary>
    /// Handle all product requests
    /// </summary>
    public static partial class RequestProcessor
    {
        /// <summary>
        /// Validate minIdleTimeInMinutes if shutdown license is enabled and shutdown idle session is enabled.
        /// </summary>
        /// <param name="proc">MonitoredProcess</param>
        /// <param name="errorMessage">error message</param>
        /// <returns>result</returns>
        private static bool ValidateMinIdleTimeInMinutes(MonitoredProcess proc, out string errorMessage)
        {
            bool result = true;
            errorMessage = null;

            // The threshold is checked only when both the process and its idle-session shutdown
            // flag are on. Otherwise any value passes, including zero or a negative one, and
            // errorMessage stays null.
            if (proc.Enabled.IsOne() && proc.ShutIdleSessions.IsOne())
            {
                // The 15-minute floor applies only to vendor "MLM", matched case-insensitively,
                // with a non-default release method. For example, MLM with another method and 10
                // minutes fails here. MLM with the default method and 10 minutes falls through to
                // the 3-minute check below and passes.
                if (string.Equals(proc.Vendor, "MLM", StringComparison.OrdinalIgnoreCase) &&
                    proc.ReleaseMethod != LicenseReleaseMethod.Default && proc.MinIdleTimeInMinutes < 15)
                {
                    //Add check for MLM Vendor 15 mins
                    result = false;
                    // errorMessage already holds a built XML error document, so a caller can send
                    // it to the client unchanged.
                    errorMessage = XMLBuilder.BuildErrorMessage("The minimum value of 'Idle Time License Release Threshold' is 15.");
                }
                else if (proc.MinIdleTimeInMinutes < 3)
                {
                    result = false;
                    errorMessage = XMLBuilder.BuildErrorMessage("The minimum value of 'Idle Time License Release Threshold' is 3.");
                }
            }

            return result;
        }

        /// <summary>
        /// Process delete monitored process request from client
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer</param>
        /// <param name="loginSession">LoginSession</param>
        /// <param name="useACL">useACL parameter</param>
        /// <returns>resonse string</returns>
        public static string ProcessDeleteMonitoredProcessesRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";
            try
            {
                // Every handler in this file that alters monitored processes or project settings
                // uses the configuration_form_update permission. A denial is logged with the
                // session user's name and answered with an error message instead of being thrown.
                if (CheckPermissionAllowed("configuration_form_update", loginSession, useACL))
                {
                    // -1 means the request carried no process ID, which is logged separately from
                    // an ID that matches no stored process.
                    int procId = analyzer.GetMonitoredProcessID();
                    if (procId != -1)
                    {
                        MonitoredProcessRepository procRepo = new MonitoredProcessRepository(analyzer.CustomerName);
                        MonitoredProcess proc = procRepo.GetByID(procId, true, false);
                        if (proc != null)
                        {
                            // The last-update mark is written only after the delete call returns.
                            // If either call throws, the catch below answers with a generic
                            // failure and the client receives no success message.
                            UpdateDeletedProcess(procRepo, proc);

                            UpdateProcessFeatureLastUpdate(analyzer);
                            response = XMLBuilder.BuildSuccessMessage();
                        }
                        else
                        {
                            _logger.Error($"Cannot find monitored process id: {procId}");
                            response = XMLBuilder.BuildErrorMessage("Cannot find monitored process");
                        }
                    }
                    else
                    {
                        _logger.Error($"Cannot find monitored process id in request");
                        response = XMLBuilder.BuildErrorMessage("Cannot find monitored process");
                    }
                }
                else
                {
                    _logger.Error($"User {loginSession.SessionUser.UserName} does not have permissions to delete monitored processes");
                    response = XMLBuilder.BuildErrorMessage("You do not have permissions to delete monitored processes");
                }

            }
            catch (Exception e)
            {
                // Any exception in the try, including one from the permission check or the
                // repository, is logged with its details and replaced by a generic delete error.
                response = XMLBuilder.BuildErrorMessage("Failed to delete monitored process");
                _logger.Error("Failed to delete monitored process", e);
            }
            return response;
        }

        /// <summary>
        /// Process get monitored process features request from client
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer</param>
        /// <param name="loginSession">LoginSession</param>
        /// <param name="useACL">useACL parameter</param>
        /// <returns>resonse string</returns>
        public static string ProcessGetProcessFeaturesRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";
            try
            {
                // Reading features has no permission check, unlike the add and remove handlers.
                // The process is loaded the same way as for deletion, and its ProcFeatures
                // collection is serialized into the reply.
                int procId = analyzer.GetMonitoredProcessID();
                if (procId != -1)
                {
                    MonitoredProcessRepository procRepo = new MonitoredProcessRepository(analyzer.CustomerName);
                    MonitoredProcess proc = procRepo.GetByID(procId, true, false);
                    if (proc != null)
                    {
                        response = XMLBuilder.BuildProcessesFeaturesResponse(proc.ProcFeatures);
                    }
                    else
                    {
                        _logger.Error($"Cannot find monitored process id: {procId}");
                        response = XMLBuilder.BuildErrorMessage("Cannot find monitored process");
                    }
                }
                else
                {
                    _logger.Error($"Cannot find monitored process id in request");
                    response = XMLBuilder.BuildErrorMessage("Cannot find monitored process");
                }
            }
            catch (Exception e)
            {
                response = XMLBuilder.BuildErrorMessage("Failed to get monitored process");
                _logger.Error("Failed to get monitored process features", e);
            }
            return response;
        }

        /// <summary>
        /// Process add feature to monitored process request from client
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer</param>
        /// <param name="loginSession">LoginSession</param>
        /// <param name="useACL">useACL parameter</param>
        /// <returns>resonse string</returns>
        public static string ProcessAddFeatureToProcessRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";
            try
            {
                // The denial returns from inside the try, so its specific message reaches the
                // client instead of the catch's generic text.
                if (!CheckPermissionAllowed("configuration_form_update", loginSession, useACL))
                {
                    _logger.Error($"User {loginSession.SessionUser.UserName} does not have permissions to add features to monitored processes");
                    return XMLBuilder.BuildErrorMessage("You do not have permissions to add features to monitored processes");
                }
                MonitoredProcFeature feature = analyzer.GetMonitoredProcessFeature();
                if (feature != null)
                {
                    MonitoredProcessRepository procRepo = new MonitoredProcessRepository(analyzer.CustomerName);

                    // The repository lookup on the parsed feature decides duplicates. When it
                    // finds one, nothing is written, the last-update time is left alone, and the
                    // error names the feature.
                    if (procRepo.GetMonitoredProcessFeatureByNameAndProcess(feature) != null)
                    {
                        response = XMLBuilder.BuildErrorMessage($"Feature: {feature.FeatureName} already exists");
                        _logger.Error($"Trying to add existing feature: {feature.FeatureName} to process id: {feature.ParentProc.ID}");
                    }
                    else
                    {
                        procRepo.AddProcessFeature(feature);
                        // Feature data is marked as changed only after the add has succeeded.
                        UpdateProcessFeatureLastUpdate(analyzer);
                        response = XMLBuilder.BuildSuccessMessage();
                    }

                }
                else
                {
                    _logger.Error($"Cannot find feature in request");
                    response = XMLBuilder.BuildErrorMessage("Cannot find feature");
                }
            }
            catch (Exception e)
            {
                response = XMLBuilder.BuildErrorMessage("Failed to to add feature to monitored process");
                _logger.Error("Failed to to add feature to monitored process", e);
            }
            return response;
        }


        /// <summary>
        /// Adds a vendor's features to a monitored process in one repository call, using the
        /// process ID and vendor from the parsed request plus the customer name. Like the other
        /// feature writers, it needs configuration_form_update and marks the feature last-update
        /// time only after success. A null request is logged and reported as an error.
        /// </summary>
        public static string ProcessAddVendorFeaturesToProcessRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";
            try
            {
                if (!CheckPermissionAllowed("configuration_form_update", loginSession, useACL))
                {
                    _logger.Error($"User {loginSession.SessionUser.UserName} does not have permissions to add vendor features to monitored processes");
                    return XMLBuilder.BuildErrorMessage("You do not have permissions to add vendor features to monitored processes");
                }
                AddVendorFeaturesRequest request = analyzer.GetAddVendorFeatureRequest();
                if (request != null)
                {
                    MonitoredProcessRepository procRepo = new MonitoredProcessRepository(analyzer.CustomerName);

                    procRepo.AddVendorFeaturesToMonitoredProcess(request.ProcessID, request.Vendor, analyzer.CustomerName);
                    UpdateProcessFeatureLastUpdate(analyzer);
                    response = XMLBuilder.BuildSuccessMessage();
                }
                else
                {
                    _logger.Error($"Cannot find request details");
                    response = XMLBuilder.BuildErrorMessage("Cannot find request details");
                }
            }
            catch (Exception e)
            {
                response = XMLBuilder.BuildErrorMessage("Failed to to add vendor features to monitored process");
                _logger.Error("Failed to to add vendor features to monitored process", e);
            }
            return response;
        }



        /// <summary>
        /// Process remove feature from monitored process request from client
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer</param>
        /// <param name="loginSession">LoginSession</param>
        /// <param name="useACL">useACL parameter</param>
        /// <returns>resonse string</returns>
        public static string ProcessRemoveProcessFeatureRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";
            try
            {
                if (!CheckPermissionAllowed("configuration_form_update", loginSession, useACL))
                {
                    _logger.Error($"User {loginSession.SessionUser.UserName} does not have permissions to remove features from monitored processes");
                    return XMLBuilder.BuildErrorMessage("You do not have permissions to remove features from monitored processes");
                }
                MonitoredProcFeature feature = analyzer.GetMonitoredProcessFeature();
                if (feature != null)
                {
                    MonitoredProcessRepository procRepo = new MonitoredProcessRepository(analyzer.CustomerName);
                    // The stored feature found by this lookup is what gets removed, not the object
                    // parsed from the request. A missing match becomes an error and leaves the
                    // last-update time unchanged.
                    MonitoredProcFeature procFeature = procRepo.GetMonitoredProcessFeatureByNameAndProcess(feature);
                    if (procFeature != null)
                    {
                        procRepo.RemoveProcessFeature(procFeature);
                        UpdateProcessFeatureLastUpdate(analyzer);
                        response = XMLBuilder.BuildSuccessMessage();
                    }
                    else
                    {
                        _logger.Error("Cannot find monitred process feature");
                        response = XMLBuilder.BuildErrorMessage("Cannot find monitred process feature");
                    }

                }
                else
                {
                    _logger.Error($"Cannot find feature in request");
                    response = XMLBuilder.BuildErrorMessage("Cannot find feature in request");
                }
            }
            catch (Exception e)
            {
                response = XMLBuilder.BuildErrorMessage("Failed to to remove feature from monitored process");
                _logger.Error("Failed to to remove feature from monitored process", e);
            }
            return response;
        }

        /// <summary>
        /// Process monitoring: get Release Method list
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer</param>
        /// <param name="loginSession">LoginSession</param>
        /// <param name="useACL">useACL</param>
        /// <returns>Response string</returns>
        public static string ProcessGetLicenseReleaseMethodsRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            //1. parse request into object
            LicenseReleaseMethodsRequest request = analyzer.GetLicenseReleaseMethodsRequest();

            //2. build response from the object
            return XMLBuilder.BuildLicenseReleaseMethodsResponse(analyzer.CustomerName, request);
        }

        /// <summary>
        /// Process monitoring: get default process settings
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer</param>
        /// <returns>Response string</returns>
        public static string ProcessGetDefaultProcessSettingsRequest(XmlAnalyzer analyzer)
        {
            //1. parse request into object
            //None: no parameter needed

            //2. build response from the object
            return XMLBuilder.BuildDefaultProcessSettingsResponse(analyzer.CustomerName);
        }

        /// <summary>
        /// Returns the stored display settings for one user. A UserID in the request takes
        /// priority, and UserName is used only when UserID is null. No permission check is made,
        /// and a missing settings record is logged at Info level and answered with an error naming
        /// the user.
        /// </summary>
        public static string ProcessGetUserSettingsRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";
            try
            {
                UserSettingsRequest request = analyzer.GetUserSettingsRequest();

                UserSettingsRepository repo = new UserSettingsRepository(analyzer.CustomerName);
                UserSettings dbSettings;
                if (request.UserID != null)
                {
                    dbSettings = repo.GetByUserID(request.UserID.Value);
                }
                else
                {
                    dbSettings = repo.GetByUserName(request.UserName);

                }
                if (dbSettings != null)
                {
                    response = XMLBuilder.BuildUserSettingsResponse(dbSettings);
                }
                else
                {
                    _logger.Info($"Settings do not exist for user id: {request.UserID}    name: {request.UserName}");
                    response = XMLBuilder.BuildErrorMessage($"Settings do not exist for user {request.UserName}");

                }
            }
            catch (Exception e)
            {
                response = XMLBuilder.BuildErrorMessage("Failed to get user settings");
                _logger.Error("Failed to get user settings", e);

            }

            return response;
        }


        /// <summary>
        /// Creates or overwrites the display settings for the named user. The user row is created
        /// first if missing, so the settings have an owner to attach to. Every field from the
        /// request replaces the stored one, and the reply is built from the user record.
        /// </summary>
        public static string ProcessSaveUserSettingsRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";
            try
            {
                UserSettingsDetails request = analyzer.GetUserSettingsSaveRequest();
                UserRepository userRepo = new UserRepository(analyzer.CustomerName);
                // The user is found by name only, so the request's UserName alone decides whose
                // settings are written.
                User dbUser = userRepo.GetByUserName(request.UserName, _logger);
                //in case the server is empty, we still want to allow to block the first license
                if (dbUser == null)
                {
                    _logger.Info($"Unknown user: {request.UserName}. Adding to jalderen_users table");

                    dbUser = new User(request.UserName, EntityCreationSource.PersonalSettings);
                    // The settings lookup below reads dbUser.ID.Value, so the user must carry an
                    // ID once Add returns. If it does not, the .Value access throws and the catch
                    // reports a save failure.
                    dbUser.Add(analyzer.CustomerName, true);
                }

                UserSettingsRepository repo = new UserSettingsRepository(analyzer.CustomerName);
                var dbSettings = repo.GetByUserID(dbUser.ID.Value);
                // Both branches store AutoFit as the character '1' or '0' and pass both separators
                // through Convert.ToChar. A value it cannot convert throws before anything is
                // saved and ends in the generic save error.
                if (dbSettings == null)
                {
                    //new user settings
                    dbSettings = new UserSettings
                    {
                        AutoFit = request.AutoFit ? '1' : '0',
                        DateFormat = request.DateFormat,
                        DecimalSymbol = Convert.ToChar(request.DecimalSymbol),
                        Locale = request.Locale,
                        RecordsPerPage = request.RecordsPerPage,
                        ThousandsSeparator = Convert.ToChar(request.ThousandsSeparator),
                        TimeZone = request.TimeZone,
                        Owner = dbUser,
                    };
                    repo.Add(dbSettings);
                }
                else
                {
                    //override current settings
                    dbSettings.AutoFit = request.AutoFit ? '1' : '0';
                    dbSettings.DateFormat = request.DateFormat;
                    dbSettings.DecimalSymbol = Convert.ToChar(request.DecimalSymbol);
                    dbSettings.Locale = request.Locale;
                    dbSettings.RecordsPerPage = request.RecordsPerPage;
                    dbSettings.ThousandsSeparator = Convert.ToChar(request.ThousandsSeparator);
                    dbSettings.TimeZone = request.TimeZone;
                    // Existing settings are changed in place and saved with Update, so the record
                    // keeps its identity and owner.
                    repo.Update(dbSettings);
                }
                response = XMLBuilder.BuildUserSettingsResponse(dbUser);

            }
            catch (Exception e)
            {
                response = XMLBuilder.BuildErrorMessage("Failed to save user settings");
                _logger.Error("Failed to save user settings", e);
            }

            return response;
        }

        /// <summary>
        /// Remove broker
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer</param>
        /// <returns>resonse string</returns>
        internal static string RemoveBroker(XmlAnalyzer analyzer)
        {
            string resonseString = string.Empty;
            try
            {
                RemoveBrokerRequest request = analyzer.GetRemoveBrokerRequest();
                // The removal and its response text come from the broker manager held for this
                // customer in CustomerMapper.Map. Any exception there, including a failed customer
                // lookup, is logged and replaced by a generic error.
                resonseString = CustomerMapper.Map[analyzer.CustomerName].BrokersMgr.RemoveBroker(request);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to RemoveBroker ", ex);
                resonseString = XMLBuilder.BuildErrorMessage("Failed to Remove Broker ");
            }
            return resonseString;
        }

        /// <summary>
        /// Process get project setting configuration request from client
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer</param>
        /// <param name="loginSession">LoginSession</param>
        /// <param name="useACL">useACL parameter</param>
        /// <returns>resonse string</returns>
        internal static string ProcessGetProjectSettingConfiguration(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";
            if (CheckPermissionAllowed("configuration_form_update", loginSession, useACL))
            {
                // Only settings in the Project category are returned. There is no try/catch in
                // this method, so an exception from the configuration service reaches its caller.
                response = XMLBuilder.BuildProjectSettingConfigurationMessage(GetConfigService(analyzer).GetConfigByCategory(ConfigurationCategory.Project));

            }
            else
            {
                _logger.Error($"User {loginSession.SessionUser.UserName} does not have permissions to view project configuration");
                response = XMLBuilder.BuildErrorMessage("You do not have permissions to view project configuration");
            }
            return response;
        }

        /// <summary>
        /// Process update project setting configuration request
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer</param>
        /// <param name="loginSession">LoginSession</param>
        /// <param name="useACL">useACL parameter</param>
        /// <returns>Resonse string</returns>
        public static string ProcessUpdateProjectSettingConfiguration(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";
            if (CheckPermissionAllowed("configuration_form_update", loginSession, useACL))
            {
                // Each parsed entry supplies a config name and a value. If the analyzer returns
                // null, no branch sets a response and the method returns an empty string.
                List<SettingConfigResponse> resp = analyzer.GetListOfProjectConfigToUpdate();
                if (resp != null)
                {
                    var configService = GetConfigService(analyzer);
                    foreach (var setting in resp)
                    {
                        // Values are written one at a time with no rollback. An exception midway
                        // leaves the earlier values set, skips the last-update mark and propagates
                        // to the caller, since this method has no catch.
                        configService.SetValue(setting.ConfigName, setting.ConfigVal);
                    }
                    // The last-update mark follows the loop, so it is set only after every value
                    // has been written.
                    UpdateProjectSettingsLastUpdate(analyzer);
                    response = XMLBuilder.BuildSuccessMessage();
                }
            }
            else
            {
                _logger.Error($"User {loginSession.SessionUser.UserName} does not have permissions to set project configuration");
                response = XMLBuilder.BuildErrorMessage("You do not have permissions to set project configuration");
            }
            return response;
        }


        /// <summary>
        /// Get LM Availability
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer instance</param>
        /// <returns>the resonse</returns>
        internal static string GetHostAvailability(XmlAnalyzer analyzer)
        {
            string resonseString = string.Empty;
            try
            {

                HostDownTimeRequest downRequest = analyzer.GetHostDownTimeRequest();
                // The window end is clamped to the current UTC time. A request ending tomorrow
                // therefore behaves like one ending now, and no trailing unavailable span reaches
                // into the future.
                downRequest.EndTime = new[] { downRequest.EndTime, DateTime.UtcNow }.Min();
                LmUptimeRepository lmUptimeRepository = new LmUptimeRepository(analyzer.CustomerName);

                // Stored uptime records for the window are regrouped per host and padded with
                // unavailable entries before either reply is built.
                var uptimeSessions = CalcDowntimeSessions(lmUptimeRepository.GetUptimeSessions(downRequest), downRequest);
                // The chart reply is returned as built, while the tabular reply is passed through
                // Transform with its message type before returning.
                if (downRequest.ChartRequest)
                {
                    resonseString = XMLBuilder.BuildDowntimeChartResponse(uptimeSessions, downRequest, analyzer.ReqHeader);

                }
                else
                {
                    resonseString = XMLBuilder.BuildDowntimeSessionResponse(uptimeSessions, downRequest, analyzer.ReqHeader);
                    resonseString = Transform(resonseString, MessageTypes.M_getLMAvailabilityResponse, analyzer, null);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to GetHostAvailability ", ex);
                resonseString = XMLBuilder.BuildErrorMessage("Failed to Get Host Availability ");
            }
            return resonseString;
        }

        /// <summary>
        /// Turns raw uptime records into a continuous per-host timeline over the request window.
        /// Records are grouped by LmHost, and each record is compared with the next one. Every gap
        /// becomes an Un_Available entry, except a gap of at most sessionsGap seconds, which is
        /// closed by stretching the earlier record. Records from the input are edited in place and
        /// reused in the output.
        /// </summary>
        private static Dictionary<LMHost, List<LmUptime>> CalcDowntimeSessions(IList<LmUptime> uptimeSessions, HostDownTimeRequest downRequest)
        {
            //parameters
            double sessionsGap = 0.5; // where to start count the sessions as idle sessions 
            Dictionary<LMHost, List<LmUptime>> uptimeSessionsPerHost = new Dictionary<LMHost, List<LmUptime>>();

            //group all sessions by host 
            var lmToSessions = uptimeSessions.GroupBy(lmUptime => lmUptime.LmHost);
            // Example: a window of 08:00–12:00 with records A 09:00–10:00 and B 10:00:00.3–11:00
            // on one host yields Un_Available 08:00–09:00, then A stretched to 10:00:00.3, then B,
            // then Un_Available 11:00–12:00.
            foreach (var lmToSession in lmToSessions)
            {
                // GroupBy keeps the input order within each host, and the gap logic treats that
                // order as ascending start time.
                var sessions = lmToSession.ToList();

                List<LmUptime> newSessions = new List<LmUptime>();
                // The loop stops one short of the end because each step also reads the next
                // record. The last record is therefore never the current one here and is added
                // after the loop. With a single record, the loop body does not run.
                for (int i = 0; i < sessions.Count - 1; i++)
                {
                    LmUptime session = sessions[i];
                    LmUptime nextSession = sessions[i + 1];

                    if (i == 0) //first session
                    {
                        // Only the first record is aligned to the window start. It is clipped if
                        // it starts earlier; otherwise an Un_Available entry from StartTime to its
                        // start is placed before it.
                        if (session.DateFrom < downRequest.StartTime) //if first session and the session is closed and the session start time before the downtime request start time, set it to downtime request start time
                        {
                            session.DateFrom = downRequest.StartTime;
                        }
                        else //session start time is after start time, create a new session to represent the idle time between them
                        {
                            LmUptime newSession = new LmUptime() { Status = LicenseManagerStatus.Un_Available, DateTo = session.DateFrom, DateFrom = downRequest.StartTime, LmHost = session.LmHost };
                            newSessions.Add(newSession);
                        }
                    }

                    // An open record has no end to measure a gap from, so it is added unchanged
                    // and no gap entry is made before the next record.
                    if (session.DateTo == null) //session is still open
                    {
                        newSessions.Add(session);
                    }
                    else if ((nextSession.DateFrom - session.DateTo.Value).Ticks == 0) //no idle time between the sessions
                    {
                        newSessions.Add(session);
                    }
                    else if ((nextSession.DateFrom - session.DateTo.Value).Ticks > 0 && (double)(nextSession.DateFrom - session.DateTo.Value).Ticks / TimeSpan.TicksPerSecond <= sessionsGap) //idle time shorter then sessionGap - no idle time should be added, merge sessions
                    {
                        // Gaps are measured in ticks and divided by TimeSpan.TicksPerSecond, and
                        // sessionsGap is 0.5 seconds. A 0.3-second gap is absorbed by moving this
                        // record's end to the next record's start, while a 2-second gap goes to
                        // the else branch.
                        session.DateTo = nextSession.DateFrom;
                        newSessions.Add(session);
                    }
                    else //idle time, create idle long time session
                    {
                        // Here the record keeps its own end, and a separate Un_Available entry
                        // covers the gap up to the next record's start.
                        newSessions.Add(session);
                        LmUptime newSession = new LmUptime() { Status = LicenseManagerStatus.Un_Available, DateFrom = session.DateTo.Value, DateTo = nextSession.DateFrom, LmHost = session.LmHost };
                        newSessions.Add(newSession);
                    }


                }

                // A lone record is aligned at both ends: clipped or preceded at StartTime, then
                // clipped or followed at EndTime. An open lone record gets no trailing entry.
                if (sessions.Count == 1)//only one session exists
                {
                    LmUptime session = sessions[0];
                    if (session.DateFrom < downRequest.StartTime) //if first session and the session is closed and the session start time before the downtime request start time, set it to downtime request start time
                    {
                        session.DateFrom = downRequest.StartTime;
                    }
                    else //session start time is after start time, create a new session to represent the idle time between them
                    {
                        LmUptime newSession = new LmUptime() { Status = LicenseManagerStatus.Un_Available, DateTo = session.DateFrom, DateFrom = downRequest.StartTime, LmHost = session.LmHost };
                        newSessions.Add(newSession);
                    }

                    newSessions.Add(session);
                    if (session.DateTo != null && session.DateTo > downRequest.EndTime)
                    {
                        session.DateTo = downRequest.EndTime;
                    }
                    else if (session.DateTo != null)
                    {
                        // A closed lone record that ends at or before EndTime is followed by an
                        // Un_Available entry from its end to EndTime.
                        LmUptime newSession = new LmUptime() { Status = LicenseManagerStatus.Un_Available, DateTo = downRequest.EndTime, DateFrom = session.DateTo.Value, LmHost = session.LmHost };
                        newSessions.Add(newSession);
                    }
                }
                else if (sessions.Count > 1)// not only one session exists
                {
                    // With several records, the last one is handled here. Its end is clipped to
                    // EndTime, or, if it ends earlier, an Un_Available entry fills the rest of the
                    // window; an open last record gets neither. Its start is not realigned,
                    // because the loop only aligns the first record.
                    LmUptime lastSession = sessions[sessions.Count - 1];
                    if (lastSession.DateTo != null && lastSession.DateTo > downRequest.EndTime) //set the end time of last session
                    {
                        lastSession.DateTo = downRequest.EndTime;
                    }

                    newSessions.Add(lastSession);
                    if (lastSession.DateTo != null && lastSession.DateTo < downRequest.EndTime)//create idle time session if needed
                    {
                        LmUptime newSession = new LmUptime() { Status = LicenseManagerStatus.Un_Available, DateTo = downRequest.EndTime, DateFrom = lastSession.DateTo.Value, LmHost = lastSession.LmHost };
                        newSessions.Add(newSession);
                    }

                }

                // Each host key is added once, since GroupBy yields each key a single time.
                uptimeSessionsPerHost.Add(lmToSession.Key, newSessions);
            }
            return uptimeSessionsPerHost;
        }

        /// <summary>
        /// Gets the session idle times.
        /// </summary>
        /// <param name="analyzer">The analyzer.</param>
        /// <returns></returns>
        public static string GetSessionIdleTimes(XmlAnalyzer analyzer)
        {
            string resonseString = string.Empty;
            try
            {
                SessionIdleTimesRequest request = analyzer.GetSessionIdleTimesRequest();
                SessionIdleTimeRepository repo = new SessionIdleTimeRepository(analyzer.CustomerName);
                LicenseInUseRepository sessionsRepo = new LicenseInUseRepository(analyzer.CustomerName);
                //since we need only those sessions, currently, those are  only closed sessions, so no other fileters are needed
                var idleSessions = repo.GetSessionIdleTimes(request.SessionID);
                // The license session is loaded separately for its start, end and license data. If
                // no session is found, the property reads below throw, and the catch turns that
                // into an error response.
                LicenseInUseHS session = sessionsRepo.GetById(request.SessionID);
                DateTime startMoment = session.LmStartTime;
                // The end moment takes the first non-null value among the recorded end, the end
                // candidate, the parent server's last successful query time and, finally, the
                // current UTC time.
                DateTime endMoment = session.EndTime ?? session.EndTimeCandidate ?? session.ParentLicense.ParentServer.RecentSuccessfulQueryDateUTC ?? DateTime.UtcNow;
                string licenseName = session.ParentLicense.Name;
                string licenseVersion = session.ParentLicense.Version;
                // A session counts as open only when it has neither an end nor an end candidate.
                // This flag decides whether a short trailing active span is added to the chart
                // timeline.
                bool sessionIsOpen = (session.EndTime == null) && (session.EndTimeCandidate == null);

                //open sessions may include sessions that ended but are still in progress to evaluated if they really should be closed
                TrimEndIdleTimes(idleSessions, endMoment);
                // Trimming runs before this branch, so both replies count idle time only up to
                // endMoment.
                if (request.ChartRequest)
                {
                    // The chart path builds the full timeline of active and idle spans and sums
                    // only the idle ones, while the other path sums the idle list directly. Both
                    // totals are rounded to two decimals for the reply, and the percentage arrives
                    // already rounded.
                    var fullSessionTimes = GetFullSessionTimes(idleSessions, sessionIsOpen, startMoment, endMoment);
                    double totalIdleTime = ComputeTotalIdleTime(fullSessionTimes);
                    double idleTimePercentage = ComputeIdleTimePercentage(startMoment, endMoment, totalIdleTime);


                    resonseString = XMLBuilder.BuildSessionIdleTimeChartResponse(fullSessionTimes, request, analyzer.ReqHeader, licenseName, licenseVersion, Math.Round(totalIdleTime, 2), idleTimePercentage);
                }
                else
                {
                    double totalIdleTime = ComputeTotalIdleTime(idleSessions);
                    double idleTimePercentage = ComputeIdleTimePercentage(startMoment, endMoment, totalIdleTime);
                    resonseString = XMLBuilder.BuildSessionIdleTimeResponse(idleSessions, request, analyzer.ReqHeader, licenseName, licenseVersion, Math.Round(totalIdleTime, 2), idleTimePercentage);
                    // Only the non-chart reply passes through Transform, the same way as in
                    // GetHostAvailability.
                    resonseString = Transform(resonseString, MessageTypes.M_GetSessionIdleTimesResponse, analyzer, null);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to Get Session Idle Times ", ex);
                resonseString = XMLBuilder.BuildErrorMessage("Failed to Get Session Idle Times ");
            }
            return resonseString;
        }

        /// <summary>
        /// Computes the total idle time.
        /// </summary>
        /// <param name="idleSessions">The idle sessions.</param>
        /// <returns></returns>
        public static double ComputeTotalIdleTime(IList<SessionIdleTime> idleSessions)
        {
            // Sums each interval's length in hours, so idle spans of 30 and 15 minutes give 0.75.
            // An empty list gives 0, and intervals collapsed by TrimEndIdleTimes add nothing.
            return idleSessions.Sum(i => (i.EndIdleUtc - i.StartIdleUtc).TotalHours);
        }

        /// <summary>
        /// Computes the idle time percentage.
        /// </summary>
        /// <param name="licenseStartTime">The license start time.</param>
        /// <param name="sessionEndTime">The session end time.</param>
        /// <param name="totalIdleTime">The total idle time.</param>
        /// <returns></returns>
        public static double ComputeIdleTimePercentage(DateTime licenseStartTime, DateTime sessionEndTime, double totalIdleTime)
        {
            // Gives idle hours as a percentage of the span from start to end, rounded to two
            // places. For example, 0.75 idle hours over 08:00–12:00 gives 0.75 * 100 / 4 = 18.75.
            // A zero-length span divides by zero in double arithmetic and yields NaN or infinity
            // instead of throwing.
            return Math.Round((totalIdleTime * 100.0 / ((sessionEndTime - licenseStartTime).TotalHours)), 2);
        }

        /// <summary>
        /// Computes the total idle time.
        /// </summary>
        /// <param name="sessionTimes">The session times.</param>
        /// <returns></returns>
        public static double ComputeTotalIdleTime(IList<SessionUsageIdleTime> sessionTimes)
        {
            // Only entries marked IsIdle count, so the active spans inserted by
            // GetFullSessionTimes add nothing to the total.
            return sessionTimes.Where(s => s.IsIdle).Sum(i => (i.EndTime - i.StartTime).TotalHours);
        }

        /// <summary>
        /// Trims the end idle times.
        /// </summary>
        /// <param name="idleSessions">The idle sessions.</param>
        /// <param name="licenseEndTime">The license end time.</param>
        public static void TrimEndIdleTimes(IList<SessionIdleTime> idleSessions, DateTime licenseEndTime)
        {
            // Intervals are changed in place, so the caller's own list is trimmed. Intervals
            // ending at or before licenseEndTime are left as they are.
            foreach (var session in idleSessions)
            {
                if (session.EndIdleUtc > licenseEndTime)
                {
                    // An interval that straddles the end is cut at the end. With an end of 12:00,
                    // 11:50–12:10 becomes 11:50–12:00.
                    if (session.StartIdleUtc < licenseEndTime)
                    {
                        session.EndIdleUtc = licenseEndTime;
                    }
                    else
                    {
                        // An interval that starts at or after the end is kept but collapsed to
                        // zero length; for example, 12:05–12:20 becomes 12:05–12:05. It stays in
                        // the list but counts as zero hours.
                        session.EndIdleUtc = session.StartIdleUtc;

                    }
                }
            }
        }

        /// <summary>
        /// Gets the full session times.
        /// </summary>
        /// <param name="idleSessions">The idle sessions.</param>
        /// <param name="sessionIsOpen">if set to <c>true</c> [session is open].</param>
        /// <param name="licenseStartTime">The license start time.</param>
        /// <param name="licenseEndTime">The license end time.</param>
        /// <returns></returns>
        public static IList<SessionUsageIdleTime> GetFullSessionTimes(IList<SessionIdleTime> idleSessions, bool sessionIsOpen, DateTime licenseStartTime, DateTime licenseEndTime)
        {

            List<SessionUsageIdleTime> result = new List<SessionUsageIdleTime>();
            // startTime is a cursor marking how far the timeline has been built. It moves to the
            // end of each idle interval, in the order the intervals are given.
            DateTime startTime = licenseStartTime;

            foreach (var idleSession in idleSessions)
            {
                // An active span is inserted only when the next idle interval starts after the
                // cursor. Back-to-back idle intervals therefore produce no zero-length active
                // entries between them.
                if (idleSession.StartIdleUtc > startTime)
                {
                    result.Add(new SessionUsageIdleTime { StartTime = startTime, EndTime = idleSession.StartIdleUtc, IsIdle = false });
                }

                result.Add(new SessionUsageIdleTime { StartTime = idleSession.StartIdleUtc, EndTime = idleSession.EndIdleUtc, IsIdle = true });
                startTime = idleSession.EndIdleUtc;
            }

            //if the session is still open, status is unknow and the diff time between end time is bigger then 80 sec, add another active session
            if (((licenseEndTime > startTime) && (!sessionIsOpen)) ||
                ((licenseEndTime > startTime) && ((licenseEndTime.Subtract(startTime).TotalSeconds > 80)) && sessionIsOpen))
            {
                // The trailing active span runs from the cursor to licenseEndTime. A closed
                // session gets it for any positive remainder, while an open session needs more
                // than 80 seconds. Example: a session from 08:00 to 12:00 with one idle interval
                // 09:00–09:30 gives active 08:00–09:00, idle 09:00–09:30 and active 09:30–12:00.
                result.Add(new SessionUsageIdleTime { StartTime = startTime, EndTime = licenseEndTime, IsIdle = false });
            }
            return result;
        }
    }
}
