/*
 * Request handlers for usage statistics, license data, admin roles and monitored processes. Each
 * one reads its request from the analyzer and then works on data scoped to the analyzer's customer
 * name, through repositories, NHibernate sessions or the per-customer statistics cache in
 * CustomerMapper.Map. Each then turns the result into a reply: the XmlAnalyzer handlers build an
 * XML string with XMLBuilder, and most of them pass it through Transform; the IAnalyzer handlers
 * return an object from ResponseBuilder. Lists of denied server IDs are passed down so that
 * statistics from those servers stay out of the results. Most handlers catch exceptions, log them
 * through _logger and return an error reply instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.DAL.ACL.Repositories;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.VO;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.DAL.Domain;
using System.Data;
using BravaTia.Server.DAL.Repositories;
using NHibernate;
using BravaTia.Shared;
using NHibernate.Criterion;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Data.OleDb;
using CsvHelper;
using log4net;
using BravaTia.Server.Enums;
using System.Security.Cryptography;
using FluentNHibernate.Conventions;
using NCrontab;
using Newtonsoft.Json.Linq;
using SeltaNo.Shared;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        /// <summary>
        /// Builds feature usage statistics for each feature named in the request, querying
        /// LicenseRepository once per request entry. A feature with no statistics still appears in
        /// the reply as a zero-filled row. Returns null when the request list is null or empty,
        /// because no response is built in that case.
        /// </summary>
        public static object ProcessGetFeatureUsageStatistics(IAnalyzer analyzer, List<int> deniedServersIds)
        {
            object response = null;

            try
            {
                var requests = analyzer.GetFeatureUsageStatisticsRequestDetails();

                List<SelectedStatisticsResponse> responces = new List<SelectedStatisticsResponse>();

                // The repository is created only when there is at least one request, so an empty
                // request produces a null response rather than an empty statistics reply.
                if (requests != null && requests.Count > 0)
                {
                    var stats = new LicenseRepository(analyzer.CustomerName);
                    System.Collections.Generic.IList<SelectedStatisticsResponse> featartes = null;

                    foreach (var request in requests)
                    {
                        // Entries with a null or whitespace-only feature name are skipped without
                        // adding any row.
                        if (request.FeatureName != null && request.FeatureName.Trim() != "")
                        {
                            featartes = stats.GetSelectedStatisticsResponse(request.FeatureName,
                                                                                request.FeatureVersion,
                                                                                request.ServerName,
                                                                                request.VendorName,
                                                                                deniedServersIds);

                            // Only a null result gets a placeholder; an empty list returned by the
                            // repository adds no rows, so that feature simply drops out of the
                            // reply.
                            if (featartes == null)
                            {
                                featartes = new List<SelectedStatisticsResponse>();
                                // The placeholder keeps the request's server, vendor, feature and
                                // version and sets the ID, the product name and all three counts
                                // to zero or empty, so the caller still gets one row for the
                                // feature it asked for.
                                featartes.Add(new SelectedStatisticsResponse(0, request.ServerName, request.VendorName, request.FeatureName, request.FeatureVersion, "", 0, 0, 0));
                            }

                            responces.AddRange(featartes);
                        }
                    }

                    // All entries' rows are collected into one list first and then sent to the
                    // builder in a single call, so one reply covers every requested feature.
                    response = ResponseBuilder.BuildSelectedStatisticsResponse(analyzer, responces);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get selected statistics", ex);

                // The client gets a generic message with code Unknown, while the exception itself
                // is only logged.
                response = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.Unknown, "Failed to get feature usage status");
            }

            return response;
        }

        /// <summary>
        /// Answers a saved selected-statistics request. It loads the feature usage requests stored
        /// for the user, and for each one it adds up the matching figures from the customer's
        /// statistics cache. It returns an empty string when the analyzer gives no request details.
        /// </summary>
        public static string ProcessGetSelectedStatistics(XmlAnalyzer analyzer, List<int> deniedServersIds)
        {
            string response = "";

            try
            {
                var requests = analyzer.GetSelectedStatisticsRequestDetails();

                if (requests != null && requests.Count > 0)
                {
                    List<SelectedStatisticsResponse> responces = new List<SelectedStatisticsResponse>();

                    var repository = new FeatureUsageRequestRepository(analyzer.CustomerName);

                    // Only the first request's UserID is used; any further entries in the request
                    // list are ignored.
                    var features = repository.GetByUserId(requests[0].UserID);

                    SelectedStatisticsResponse responce = null;

                    foreach (var feature in features)
                    {
                        if (feature.FeatureName != null && feature.FeatureName.Trim() != "")
                        {
                            // A feature is dropped only when its license server ID is set and
                            // appears in the denied list; features with no server ID are kept even
                            // when the list is non-empty.
                            if (deniedServersIds != null && feature.LicenseServerID.HasValue && deniedServersIds.Contains(feature.LicenseServerID.Value))
                            {
                                continue;
                            }

                            responce = null;

                            // Statistics come from the in-memory cache keyed by customer name
                            // rather than from the database. The denied server IDs are passed
                            // again so that the cache can leave those servers out of the matching
                            // entries.
                            var stats = BravaTia.Server.Logic.CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache.GetByAttributes(feature.FeatureName, feature.FeatureVersion, feature.Description, feature.VendorName, deniedServersIds, feature.LicenseType, feature.AdditionalKey);

                            // The row starts with zero counts, so a feature with no matching cache
                            // entries is still reported, with quantity, used and borrowed all
                            // zero.
                            responce = new SelectedStatisticsResponse(feature.RequestID, feature.Description != null ? feature.Description : "", feature.VendorName, feature.FeatureName, feature.FeatureVersion, "", 0, 0, 0);

                            if (stats != null && stats.Count > 0)
                            {
                                // The product name comes from the first matching entry only. It is
                                // left blank when that entry has none or when the feature version
                                // is "AllVersions".
                                responce.ProductName = (stats[0].ProductName == null || feature.FeatureVersion == "AllVersions") ? "" : stats[0].ProductName;

                                int qty;
                                // A -99 total on any matching entry wins over summing. For
                                // example, totals of 5, -99 and 3 give a quantity of -99, while
                                // totals of 5 and 3 give 8.
                                if (stats.Any(s => s.TotalNumOfLicenses == -99))
                                {
                                    qty = -99;
                                }
                                else
                                {
                                    qty = stats.Sum(s => s.TotalNumOfLicenses);
                                }

                                // Used and borrowed counts are always summed across every matching
                                // entry, even when the quantity was set to -99.
                                responce.UsedLicenses = stats.Sum(s => s.NumOfLicensesInUse);
                                responce.BorrowedLicenses = stats.Sum(s => s.NumOfBorrowedLicenses);

                                responce.Quantity = qty;
                            }

                            // A feature with no stored license type is reported as Commercial.
                            responce.LicenseType = feature.LicenseType.HasValue ? feature.LicenseType.Value : LicenseTypes.Commercial;
                            responce.AdditionalKey = feature.AdditionalKey;

                            responces.Add(responce);
                        }
                    }

                    response = XMLBuilder.BuildSelectedStatisticsResponse(responces);
                    // The raw XML is passed through Transform with the SelectedStatisticsResponse
                    // message type before it is returned to the caller.
                    response = Transform(response, MessageTypes.SelectedStatisticsResponse, analyzer, null);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get selected statistics", ex);

                // Unlike the IAnalyzer handler above, this one puts the exception's own message
                // into the error reply.
                response = XMLBuilder.BuildErrorMessage(ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Marked Obsolete. It computes the same reply as ProcessGetSelectedStatistics, but from
        /// license records and their used-license entries loaded through LicenseRepository instead
        /// of the statistics cache. The isLightVersion flag limits how many features are computed.
        /// </summary>
        [Obsolete]
        public static string ProcessGetSelectedStatistics_old(XmlAnalyzer analyzer, List<int> deniedServersIds, bool isLightVersion)
        {
            string response = "";

            try
            {
                var requests = analyzer.GetSelectedStatisticsRequestDetails();

                if (requests != null && requests.Count > 0)
                {
                    List<SelectedStatisticsResponse> responces = new List<SelectedStatisticsResponse>();

                    var repository = new FeatureUsageRequestRepository(analyzer.CustomerName);

                    var features = repository.GetByUserId(requests[0].UserID);

                    var stats = new LicenseRepository(analyzer.CustomerName);

                    SelectedStatisticsResponse responce = null;

                    foreach (var feature in features)
                    {
                        if (feature.FeatureName != null && feature.FeatureName.Trim() != "")
                        {
                            if (deniedServersIds != null && feature.LicenseServerID.HasValue && deniedServersIds.Contains(feature.LicenseServerID.Value))
                            {
                                continue;
                            }

                            responce = null;

                            // With isLightVersion set, only the first feature that passes the
                            // filters gets a row. For example, with three eligible features, the
                            // first adds a row and the other two are skipped because
                            // responces.Count is already 1. Without the flag every eligible
                            // feature is computed.
                            if (!isLightVersion || (isLightVersion && responces.Count < 1))
                            {
                                var licenses = stats.GetByAttributes(feature.FeatureName, feature.FeatureVersion, feature.Description, feature.VendorName, deniedServersIds, feature.LicenseType, feature.AdditionalKey);

                                responce = new SelectedStatisticsResponse(feature.RequestID, feature.Description != null ? feature.Description : "", feature.VendorName, feature.FeatureName, feature.FeatureVersion, "", 0, 0, 0);

                                if (licenses != null && licenses.Count > 0)
                                {
                                    // The product name is read from the first license's
                                    // description object, and is blank when that object is null or
                                    // the version is "AllVersions".
                                    responce.ProductName = (licenses[0].DescriptionObj == null || feature.FeatureVersion == "AllVersions") ? "" : licenses[0].DescriptionObj.Description;

                                    int qty;
                                    // Any license with quantity -99 makes the whole quantity -99;
                                    // otherwise the license quantities are summed.
                                    if (licenses.Any(l => l.Quantity == -99))
                                    {
                                        qty = -99;
                                    }
                                    else
                                    {
                                        qty = licenses.Sum(l => l.Quantity);
                                    }

                                    // The used-license entries of all matching licenses are
                                    // flattened into one list, so the counts below cover every
                                    // license record of the feature.
                                    var inUse = licenses.SelectMany(l => l.UsedLicenses, (l, used) => used).ToList();
                                    // Only entries with neither EndTime nor EndTimeCandidate set
                                    // are counted as current use.
                                    responce.UsedLicenses = inUse.Where(u => !u.EndTimeCandidate.HasValue && !u.EndTime.HasValue).Sum(u => u.NumOfLicenses);
                                    // Borrowed acts as a multiplier on NumOfLicenses. An open
                                    // entry with Borrowed 1 and NumOfLicenses 3 adds 3, while one
                                    // with Borrowed 0 adds nothing.
                                    responce.BorrowedLicenses = inUse.Where(u => !u.EndTimeCandidate.HasValue && !u.EndTime.HasValue).Sum(u => u.Borrowed * u.NumOfLicenses);

                                    responce.Quantity = qty;
                                }

                                responce.LicenseType = feature.LicenseType.HasValue ? feature.LicenseType.Value : LicenseTypes.Commercial;
                                responce.AdditionalKey = feature.AdditionalKey;

                                responces.Add(responce);
                            }
                        }
                    }

                    response = XMLBuilder.BuildSelectedStatisticsResponse(responces);
                    response = Transform(response, MessageTypes.SelectedStatisticsResponse, analyzer, null);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get selected statistics", ex);

                response = XMLBuilder.BuildErrorMessage(ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Stores a new feature usage request and returns the repository's reply string unchanged.
        /// There is no try/catch here, so any exception from the analyzer or the repository goes to
        /// the caller.
        /// </summary>
        public static string ProcessAddSelectedStatistics(XmlAnalyzer analyzer)
        {
            var requestDetailsVO = analyzer.GetAddSelectedStatisticsRequestDetails();

            var repository = new FeatureUsageRequestRepository(analyzer.CustomerName);

            return repository.AddRequest(requestDetailsVO);
        }

        /// <summary>
        /// Deletes a stored feature usage request by the ID of the first request entry. It returns
        /// a success message only when the repository reports that a row was removed.
        /// </summary>
        public static string ProcessDeleteSelectedStatistics(XmlAnalyzer analyzer)
        {
            string response = "";

            try
            {
                var requests = analyzer.GetSelectedStatisticsRequestDetails();

                if (requests != null && requests.Count > 0)
                {
                    var repository = new FeatureUsageRequestRepository(analyzer.CustomerName);

                    if (repository.Remove(requests[0].ID))
                    {
                        response = XMLBuilder.BuildSuccessMessage();
                    }
                    else
                    {
                        // A false result from Remove is reported as a missing ID, with the ID
                        // included in the error message.
                        response = XMLBuilder.BuildErrorMessage(string.Format("Usage Reuquest ID:{0} does not exist", requests[0].ID));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get selected statistics", ex);

                response = XMLBuilder.BuildErrorMessage("Failed to get selected statistics");
            }

            return response;
        }

        /// <summary>
        /// Looks up license information for the parsed request, restricted by serversIds, and
        /// returns it as XML. The reply is not passed through Transform. A null request leaves the
        /// reply as an empty string.
        /// </summary>
        public static string ProcessGetLicensesInformation(XmlAnalyzer analyzer, List<int> serversIds)
        {
            string response = "";

            try
            {
                var request = analyzer.GetLicensesInformationRequestDetails();

                if (request != null)
                {
                    var repository = new LicenseRepository(analyzer.CustomerName);

                    response = XMLBuilder.BuildLicensesInformationResponse(repository.GetLicensesInformation(request, serversIds));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to Get Licenses Information", ex);

                response = XMLBuilder.BuildErrorMessage("Failed to Get Licenses Information");
            }

            return response;
        }

        /// <summary>
        /// Returns license procurement records filtered by the request and the denied servers. The
        /// request header decides between a paged view for display and a full CSV export, and that
        /// choice changes both the paging and whether a total count is fetched.
        /// </summary>
        public static object ProcessGetLicenseProcurement(IAnalyzer analyzer, List<int> deniedServersIds)
        {
            object response = null;

            try
            {
                // The CSV choice is made by comparing the requested XSL format with CsvFormat. The
                // same flag is later handed to ResponseBuilder so it can shape the output.
                bool isCsv = (analyzer.ReqHeader.XslFormat == CsvFormat);

                var request = analyzer.GetLicensesProcurementRequest();

                if (request != null)
                {
                    if (isCsv)
                    {
                        // When requesting report in CSV no need to bring only the start records.
                        request.BaseInfo.PagingData.StartRecord = -1;
                        // Setting StartRecord and NumOfRecord to -1 is how this code asks the
                        // repository for every matching row instead of one page.
                        request.BaseInfo.PagingData.NumOfRecord = -1;
                    }

                    var repository = new LicenseProcurementRepository(analyzer.CustomerName);

                    var procurements = repository.GetByFilter(request, deniedServersIds);

                    long totalCount = 0;

                    if (!isCsv)
                    {
                        // Calculate total number of records only when we want to display it in portal. When we export to csv we dont need it.
                        totalCount = repository.GetTotalByFilter(request, deniedServersIds);
                    }

                    response = ResponseBuilder.BuildLicenseProcurementResponse(analyzer, procurements, totalCount, analyzer.ReqHeader, isCsv);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to Get License Procurement Information", ex);

                response = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.Unknown, "Failed to Get License Procurement Information");
            }

            return response;
        }

        /// <summary>
        /// Gives a user the admin and config roles and takes away the users role, creating the user
        /// first if no user has that name. The password is stored encrypted with cTripleDES. When
        /// useACL is set, the session user must hold the configuration_form_update permission.
        /// </summary>
        public static string ProcessSetAdmin(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            // The reply starts as success and is replaced only when a later step fails, so a run
            // with no failing step returns success.
            string response = XMLBuilder.BuildSuccessMessage();
            ACLPermissionType permission = ACLPermissionType.Deny;

            if (useACL)
            {
                if (loginSession.SessionUser != null)
                {
                    // A separate session is opened for the permission lookup only; the role
                    // changes below use a session of their own.
                    using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                    {
                        using (var transaction = session.BeginTransaction())
                        {
                            permission = ResourceManager.ResourcePermitted("configuration_form_update", Convert.ToInt32(loginSession.SessionUser.ID), session);
                        }
                    }
                }
                else
                {
                    _logger.Error("Cannot perform request because session ID or session user does not exist");
                    response = XMLBuilder.BuildErrorMessage("Session does not exist");
                    // A missing session user returns at once, before the try block, so no role
                    // change is attempted.
                    return response;
                }
            }
            else
            {
                // With ACL turned off every caller is treated as allowed.
                permission = ACLPermissionType.Allow;
            }

            try
            {
                if (permission == ACLPermissionType.Allow)
                {
                    string userName = analyzer.GetSetAdminName();
                    string password = analyzer.GetSetAdminPWD();

                    // Blank or whitespace-only values are rejected here. A null name or password
                    // throws on Trim and ends in the generic "Failed to set admin role" reply from
                    // the catch.
                    if (userName.Trim() != "" && password.Trim() != "")
                    {
                        UserRepository usersRepo = new UserRepository(analyzer.CustomerName);

                        using (ISession session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                        {
                            using (ITransaction tx = session.BeginTransaction())
                            {
                                User setadminUser = usersRepo.GetByUserName(userName, true, false, session, _logger);

                                List<int> revokeUserRoles = new List<int>();
                                List<int> assignUserRoles = new List<int>();

                                BravaTia.Server.DAL.ACL.Repositories.RoleRepository rolesRepository = new BravaTia.Server.DAL.ACL.Repositories.RoleRepository(analyzer.CustomerName);

                                // All three roles are looked up by their fixed names in the same
                                // session. In the new-user branch each lookup result is checked
                                // for null before its ID is used.
                                Role adminRole = rolesRepository.GetByName(session, "admin_role");
                                Role configRole = rolesRepository.GetByName(session, "config_role");
                                Role userRole = rolesRepository.GetByName(session, "bravatia_users_role");

                                if (setadminUser != null)
                                {
                                    // The new password is encrypted first and compared with the
                                    // stored value, so the user row is only updated when the
                                    // encrypted forms differ.
                                    string pwd = BravaTia.Shared.cTripleDES.Encrypt(password);
                                    if (setadminUser.Password != pwd)
                                    {
                                        setadminUser.Password = pwd;
                                        setadminUser.Update(session);
                                    }

                                    bool isAdmin = false;
                                    bool isConfig = false;
                                    bool isUser = false;

                                    // The flags record which of the three named roles the user
                                    // already has. Any other roles are ignored and left as they
                                    // are.
                                    if (setadminUser.Roles != null)
                                    {
                                        foreach (var role in setadminUser.Roles)
                                        {
                                            switch (role.Name)
                                            {
                                                case "admin_role": isAdmin = true; break;
                                                case "config_role": isConfig = true; break;
                                                case "bravatia_users_role": isUser = true; break;
                                            }
                                        }
                                    }

                                    // Only missing roles are added to the assign list. For
                                    // example, a user holding only bravatia_users_role gets
                                    // admin_role and config_role assigned and bravatia_users_role
                                    // revoked in one UpdateUserRoles call.
                                    if (!isAdmin)
                                        assignUserRoles.Add(Convert.ToInt32(adminRole.ID));

                                    if (!isConfig)
                                        assignUserRoles.Add(Convert.ToInt32(configRole.ID));

                                    if (isUser)
                                    {
                                        revokeUserRoles.Add(Convert.ToInt32(userRole.ID));
                                    }

                                    // Assignment and revocation go through UpdateUserRoles in the
                                    // open session, and a false result becomes an error reply.
                                    bool releaseROK = usersRepo.UpdateUserRoles(Convert.ToInt32(setadminUser.ID), revokeUserRoles, assignUserRoles, session);

                                    if (!releaseROK)
                                    {
                                        response = XMLBuilder.BuildErrorMessage("Failed to delete user roles");
                                    }
                                }
                                else
                                {
                                    setadminUser = null;

                                    // The new user is created with ManualEditing as its creation
                                    // source. Add takes the customer name rather than the open
                                    // session, and the ID it sets is used right after in
                                    // UpdateUserRoles.
                                    setadminUser = new User(userName, EntityCreationSource.ManualEditing);
                                    setadminUser.Password = BravaTia.Shared.cTripleDES.Encrypt(password);
                                    setadminUser.Add(analyzer.CustomerName);

                                    // A role that could not be found is logged and skipped, so the
                                    // user can end up with only some of the admin roles.
                                    if (adminRole != null)
                                    {
                                        assignUserRoles.Add(Convert.ToInt32(adminRole.ID));
                                    }
                                    else
                                    {
                                        _logger.ErrorFormat("{0} does not exist. User {1} will not become admin", "admin_role", userName);
                                    }

                                    if (configRole != null)
                                    {
                                        assignUserRoles.Add(Convert.ToInt32(configRole.ID));
                                    }
                                    else
                                    {
                                        _logger.ErrorFormat("{0} does not exist. User {1} will not become admin", "config_role", userName);
                                    }

                                    if (userRole != null)
                                    {
                                        revokeUserRoles.Add(Convert.ToInt32(userRole.ID));
                                    }
                                    else
                                    {
                                        _logger.ErrorFormat("{0} does not exist. User {1} will not become admin", "bravatia_users_role", userName);
                                    }

                                    bool releaseROK = usersRepo.UpdateUserRoles(Convert.ToInt32(setadminUser.ID), revokeUserRoles, assignUserRoles, session);

                                    if (!releaseROK)
                                    {
                                        response = XMLBuilder.BuildErrorMessage("Failed to delete user roles");
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // The blank-credentials case returns the same error text as a failed role
                        // update, and only the log entry tells the two apart.
                        response = XMLBuilder.BuildErrorMessage("Failed to delete user roles");
                        _logger.Error("Failed to set admin role because user name and password cannot be empty");
                    }
                }
                else
                {
                    response = XMLBuilder.BuildErrorMessage("Failed because user do not have permission to update configuration.");
                    _logger.Error("Failed because user do not have permission to update configuration.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to set admin role", ex);

                response = XMLBuilder.BuildErrorMessage("Failed to set admin role");
            }

            return response;
        }

        /// <summary>
        /// Lists the monitored processes as XML. Before the XML is built, some settings in the
        /// returned objects are changed to match the customer's licensing, and a flag is added that
        /// tells whether AutoCAD TokenFlex servers exist.
        /// </summary>
        public static string ProcessGetMonitoredProcessesRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";

            try
            {
                var processesRopo = new MonitoredProcessRepository(analyzer.CustomerName);
                var monitoredProcesses = processesRopo.GetAll(true, false);

                // Each process is changed on its own object in parallel. Only the loaded objects
                // are changed; nothing in this method saves them back.
                Parallel.ForEach(
                    monitoredProcesses,
                    proc =>
                    {
                        // A process using KillOnActualUsage shows ShutIdleSessions as '0' whenever
                        // the Active Agent license is missing, whatever value is stored.
                        if (proc.ReleaseMethod == LicenseReleaseMethod.KillOnActualUsage && !BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsActiveAgentLicensed)
                        {
                            proc.ShutIdleSessions = '0';
                        }
                    });

                bool hasAutoCadFeatures = false;
                // The AutoCAD check runs only when TokenFlex is licensed; otherwise the flag stays
                // false. OrEmpty makes a null server list count as none.
                if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsTokenFlexLicensed)
                {
                    hasAutoCadFeatures = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache.GetTokenFlexLicenseServersOfVendor(VendorsRepository.AUTOCAD_VENDOR_NAME, false, null).OrEmpty().Any();
                }

                response = XMLBuilder.BuildMonitoredProcessesResponse(monitoredProcesses, analyzer.CustomerName, hasAutoCadFeatures);

                // Transform is applied with the MonitoredProcessesResponse message type before the
                // reply is returned.
                response = Transform(response, MessageTypes.MonitoredProcessesResponse, analyzer, null);
            }
            catch (Exception ex)
            {
                response = XMLBuilder.BuildErrorMessage("Failed to get monitored processes");
                _logger.Error("Failed to get monitored processes", ex);
            }

            return response;
        }

        /// <summary>
        /// Saves changes to an existing monitored process after several checks in a fixed order:
        /// the permission check first, then the two license checks, then the idle-time validation,
        /// and finally the release-method check. The first check that fails decides the error
        /// reply.
        /// </summary>
        public static string ProcessUpdateMonitoredProcessesRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";

            try
            {
                if (CheckPermissionAllowed("configuration_form_update", loginSession, useACL))
                {
                    var monitoredProcess = analyzer.GetMonitoredProcess();
                    
                    if (monitoredProcess != null)
                    {
                        // Turning on idle tracking needs the Actual Usage license; this check runs
                        // before the release check, so only its error is reported when both fail.
                        if (monitoredProcess.TrackIdleTimes == '1' && !BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsActualUsageLicensed)
                        {
                            response = XMLBuilder.BuildErrorMessage("You are not licensed to use 'Track process idle/active periods' setting.");
                            _logger.Error("Not licensed to use 'Track process idle/active periods' setting.");
                        }
                        else if (monitoredProcess.ShutIdleSessions == '1' && !BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsActiveAgentLicensed)
                        {
                            response = XMLBuilder.BuildErrorMessage("You are not licensed to use 'License release functionality' setting.");
                            _logger.Error("Not licensed to use 'License release functionality' setting.");
                        }
                        else
                        {
                            string msg;

                            // When validation fails, the message from ValidateMinIdleTimeInMinutes
                            // becomes the whole reply, with no further wrapping.
                            if (!ValidateMinIdleTimeInMinutes(monitoredProcess, out msg))
                            {
                                response = msg;
                            }
                            else if (Tools.IsReleaseMethodAllowedToProcess(monitoredProcess.ProcName, monitoredProcess.ReleaseMethod))
                            {
                                var processesRopo = new MonitoredProcessRepository(analyzer.CustomerName);
                                // Every update clears IsDeleted and IsFake, so saving a process
                                // marked with either flag makes it an ordinary active entry again.
                                monitoredProcess.IsDeleted = '0';
                                monitoredProcess.IsFake = '0';
                                // The cycle time has a floor of 60 seconds. For example, 30
                                // becomes 60, while 120 stays 120.
                                monitoredProcess.CycleTimeInSeconds = Math.Max(monitoredProcess.CycleTimeInSeconds, 60);
                                processesRopo.Update(monitoredProcess);

                                // UpdateProcessFeatureLastUpdate is called only after the
                                // repository update has run, so a failed save does not reach it.
                                UpdateProcessFeatureLastUpdate(analyzer);

                                response = XMLBuilder.BuildSuccessMessage();
                            }
                            else
                            {
                                response = XMLBuilder.BuildErrorMessage(string.Format("Process {0} can't use License release method: {1}", monitoredProcess.ProcName, monitoredProcess.ReleaseMethod));
                                _logger.Error(string.Format("Can't to update monitored process {0} with License release method: {1}", monitoredProcess.ProcName, monitoredProcess.ReleaseMethod));
                            }
                        }
                    }
                    else
                    {
                        response = XMLBuilder.BuildErrorMessage("Cannot get monitored process to update");
                        _logger.Error("Cannot get monitored process to update");
                    }
                }
                else
                {
                    // The denied branch reads the session user's name for the log entry before it
                    // builds the reply.
                    _logger.Error(string.Format("User {0} does not have permissions to update monitored processes", loginSession.SessionUser.UserName));

                    response = XMLBuilder.BuildErrorMessage("You do not have permissions to update monitored processes");
                }
            }
            catch (Exception ex)
            {
                response = XMLBuilder.BuildErrorMessage("Failed to update monitored process");
                _logger.Error("Failed to update monitored process", ex);
            }

            return response;
        }

        /// <summary>
        /// Adds a new monitored process. It runs the same permission and license checks as the
        /// update handler, then rejects any name that already exists before validating and saving.
        /// </summary>
        public static string ProcessAddMonitoredProcessesRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";

            try
            {
                if (CheckPermissionAllowed("configuration_form_update", loginSession, useACL))
                {
                    var monitoredProcess = analyzer.GetMonitoredProcess();

                    if (monitoredProcess != null)
                    {
                        if (monitoredProcess.TrackIdleTimes == '1' && !BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsActualUsageLicensed)
                        {
                            response = XMLBuilder.BuildErrorMessage("You are not licensed to use 'Track process idle/active periods' setting.");
                            _logger.Error("Not licensed to use 'Track process idle/active periods' setting.");
                        }
                        else if (monitoredProcess.ShutIdleSessions == '1' && !BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsActiveAgentLicensed)
                        {
                            response = XMLBuilder.BuildErrorMessage("You are not licensed to use 'License release functionality' setting.");
                            _logger.Error("Not licensed to use 'License release functionality' setting.");
                        }
                        else
                        {
                            var processesRopo = new MonitoredProcessRepository(analyzer.CustomerName);
                            // The name is trimmed for the duplicate lookup. A process whose
                            // trimmed name matches an existing entry is refused with a "try a
                            // different name" error.
                            if (processesRopo.GetByName(monitoredProcess.ProcName.Trim(), false) == null)
                            {
                                string msg;

                                if (!ValidateMinIdleTimeInMinutes(monitoredProcess, out msg))
                                {
                                    response = msg;
                                }
                                else if (Tools.IsReleaseMethodAllowedToProcess(monitoredProcess.ProcName, monitoredProcess.ReleaseMethod))
                                {
                                    // As in the update handler, new processes are stored as not
                                    // deleted and not fake, with a cycle time of at least 60
                                    // seconds.
                                    monitoredProcess.IsDeleted = '0';
                                    monitoredProcess.IsFake = '0';
                                    monitoredProcess.CycleTimeInSeconds = Math.Max(monitoredProcess.CycleTimeInSeconds, 60);
                                    processesRopo.Add(monitoredProcess);

                                    UpdateProcessFeatureLastUpdate(analyzer);

                                    response = XMLBuilder.BuildSuccessMessage();
                                }
                                else
                                {
                                    response = XMLBuilder.BuildErrorMessage(string.Format("Process {0} can't use License release method: {1}", monitoredProcess.ProcName, monitoredProcess.ReleaseMethod));
                                    _logger.Error(string.Format("Can't to update monitored process {0} with License release method: {1}", monitoredProcess.ProcName, monitoredProcess.ReleaseMethod));
                                }
                            }
                            else
                            {
                                // Duplicates are logged at Debug level only, as a name clash is
                                // treated as ordinary user input rather than a server error.
                                _logger.Debug(string.Format("Monitored process '{0}' already exists.", monitoredProcess.ProcName));

                                response = XMLBuilder.BuildErrorMessage(string.Format("Monitored process '{0}' already exists. Please try a different name.", monitoredProcess.ProcName));
                            }
                        }
                    }
                    else
                    {
                        response = XMLBuilder.BuildErrorMessage("Cannot find monitored process details to add");
                        _logger.Error("Cannot find monitored process details to add");
                    }
                }
                else
                {
                    _logger.Error(string.Format("User {0} does not have permissions to add monitored processes", loginSession.SessionUser.UserName));

                    response = XMLBuilder.BuildErrorMessage("You do not have permissions to add monitored processes");
                }
            }
            catch (Exception ex)
            {
                response = XMLBuilder.BuildErrorMessage("Failed to add monitored process");
                _logger.Error("Failed to add monitored process", ex);
            }

            return response;
        }
    }
}
