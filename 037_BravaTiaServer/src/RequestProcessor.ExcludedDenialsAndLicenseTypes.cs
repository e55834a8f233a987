/*
 * Serves a group of SOAP requests for one customer: it reads and replaces the excluded-denial
 * list, returns CTA settings and license type lists, serves option-file keywords and content,
 * attaches a project to a usage session, lists project usage, and lists router groups. Each
 * handler reads the customer name and the parsed request from the SoapAnalyzer, builds
 * repositories scoped to that customer and returns a response object. Failures are reported by
 * setting the response's Error from SoapBuilder.BuildErrorMessage and logging through the shared
 * _logger. Several handlers also wrap their work in a catch-all that does the same. The
 * excluded-denial handlers check the administration permission first, and the router handler
 * checks licensing first.
 */
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.Router;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Export;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Server.VO;
using System;
using System.Collections.Generic;
using System.Linq;
using RouterGroup = BravaTia.Server.Services.DataContracts.Router.RouterGroup;
using User = BravaTia.Server.DAL.Domain.User;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        #region Excluded Denials

        /// <summary>
        /// Returns the excluded denials stored for enabled license servers, copied into
        /// data-contract objects with only the server ID, major error code and message. A denied
        /// permission leaves ExcludedDenials unset and fills Error instead.
        /// </summary>
        internal static ExcludedDenialsResponse ProcessGetExcludedDenials(SoapAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            ExcludedDenialsResponse response = new ExcludedDenialsResponse();
            // Both excluded-denial handlers use the same permission name, so viewing and updating
            // are granted together; useACL is passed straight through to the check.
            if (CheckPermissionAllowed("control_panel_menu_administration", loginSession, useACL))
            {
                ExcludeDenialRepository excludeDenialRepository = new ExcludeDenialRepository(analyzer.CustomerName);
                // The null-conditional calls mean a null repository result leaves
                // response.ExcludedDenials null rather than an empty list.
                List<DAL.Domain.ExcludeDenial> excludedDenials = excludeDenialRepository.GetFromEnabledServers()?.ToList();
                response.ExcludedDenials = excludedDenials?.Select(d =>
                    new Services.DataContracts.ExcludedDenial
                    {
                        LicenseServerID = d.LicenseServerID,
                        DenialMajorErr = d.DenialMajorErr,
                        DenialErrorMsg = d.DenialErrorMsg
                    }
                ).ToList();
            }
            else
            {
                _logger.Error("User " + loginSession.SessionUser.UserName + " does not have permissions to view Administration Panel settings");
                response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.InadequatePrivileges, "You do not have permissions to view Administration Panel settings").Error;
            }
            return response;
        }

        /// <summary>
        /// Replaces the excluded-denial list with the entries in the request. It filters out
        /// invalid entries and exact duplicates, saves the rest with UpdateRange, and then
        /// refreshes the customer's cached list.
        /// </summary>
        internal static BaseResponse ProcessUpdateExcludedDenials(SoapAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            BaseResponse response = new BaseResponse();
            if (CheckPermissionAllowed("control_panel_menu_administration", loginSession, useACL))
            {
                ExcludeDenialRepository excludeDenialsRepository = new ExcludeDenialRepository(analyzer.CustomerName);
                var excludedDenials = analyzer.AnalyzeUpdateExcludedDenialsRequest();
                // If the analyzer yields no list, nothing is saved, the cache is not refreshed and
                // the response carries no error.
                if (excludedDenials != null)
                {
                    var excludedDenialsToSave = new List<DAL.Domain.ExcludeDenial>();
                    foreach (var item in excludedDenials)
                    {
                        // An entry is kept only if it has a major error code or a non-blank
                        // message. For example, {server 2, code null, message "  "} is rejected,
                        // while {server 2, code 7, message null} is kept.
                        if (item.DenialMajorErr != null || !string.IsNullOrWhiteSpace(item.DenialErrorMsg))
                        {
                            // Duplicates are found by matching all three fields, and the first
                            // occurrence wins. String comparison with == is ordinal and
                            // case-sensitive, so messages "Denied" and "denied" both survive.
                            if (!excludedDenialsToSave.Exists(d => d.DenialErrorMsg == item.DenialErrorMsg && d.DenialMajorErr == item.DenialMajorErr && d.LicenseServerID == item.LicenseServerID))
                                excludedDenialsToSave.Add(item);
                        }
                        else
                        {
                            // A rejected entry sets Error, but the loop keeps going, so the valid
                            // entries are still saved and the response returns the error alongside
                            // that success.
                            string msg = "At least one of the following must have a value: Major Error Code, Error Message";
                            _logger.Error(msg);
                            response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.InadequatePrivileges, msg).Error;
                        }
                    }
                    // UpdateRange runs even when every entry was rejected, in which case it
                    // receives an empty list.
                    excludeDenialsRepository.UpdateRange(excludedDenialsToSave);
                    // Refreshes the exclude-denial list held on this customer's CustomerMapper
                    // entry. It runs after UpdateRange, so the refresh follows the write.
                    CustomerMapper.Map[analyzer.CustomerName].UpdateExcludeDenialList();
                }
            }
            else
            {
                _logger.Error("User " + loginSession.SessionUser.UserName + " does not have permissions to update Administration Panel settings");
                response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.InadequatePrivileges, "You do not have permissions to update Administration Panel settings").Error;
            }
            return response;
        }
        #endregion

        /// <summary>
        /// Builds the CTA settings response from every configuration entry in the CTASettings
        /// category, keyed by ConfigName. This method has no try block, and ToDictionary throws on
        /// a repeated ConfigName, so that exception reaches the caller.
        /// </summary>
        internal static CTASettingsResponse GetCTASettings(SoapAnalyzer analyzer)
        {
            return SoapBuilder.BuildGetCTASettingsResponse(CustomerMapper.Map[analyzer.CustomerName].Config.GetConfigByCategory(Shared.Enums.ConfigurationCategory.CTASettings).ToDictionary(c => c.ConfigName, c => c.ConfigVal));
        }

        /// <summary>
        /// Lists every value of the LicenseTypes enum. Enum.GetValues returns them sorted by their
        /// underlying numeric value.
        /// </summary>
        internal static LicenseTypesResponse ProcessGetLicenseTypes(SoapAnalyzer analyzer)
        {
            return new LicenseTypesResponse
            {
                Types = ((IEnumerable<Shared.Public.Enums.LicenseTypes>)Enum.GetValues(typeof(Shared.Public.Enums.LicenseTypes))).ToList()
            };
        }
        /// <summary>
        /// Returns a fixed list of exactly two types, Node then NetworkUsers, instead of the full
        /// enum.
        /// </summary>
        internal static LicenseTypesResponse ProcessGetNNULicenseTypes(SoapAnalyzer analyzer)
        {
            return new LicenseTypesResponse
            {
                Types = new List<Shared.Public.Enums.LicenseTypes>() { Shared.Public.Enums.LicenseTypes.Node, Shared.Public.Enums.LicenseTypes.NetworkUsers }
            };
        }

        /// <summary>
        /// Looks up the valid keywords for a feature within one option file. Any exception,
        /// including a failure to parse the request, is replaced by a fresh response carrying an
        /// ObjectNotFound error.
        /// </summary>
        internal static OptFileFeatureValidKeywordsResponse ProcessGetOptionFileFeatureValidKeywords(SoapAnalyzer analyzer)
        {
            // Starts as null, so a null result from GetFeatureValidKeywords is returned as null to
            // the caller.
            OptFileFeatureValidKeywordsResponse response = null;
            try
            {
                OptFileFeatureValidKeywordsRequest request = analyzer.GetOptFileFeatureValidKeywordsRequest();
                OptionFileRepository repo = new OptionFileRepository(analyzer.CustomerName);
                response = repo.GetFeatureValidKeywords(request.Feature, request.OptionFileID);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process GetOptionFileFeatureValidKeywords request", ex);
                response = new OptFileFeatureValidKeywordsResponse();
                response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, "Failed to process Get Option File Feature Valid Keywords request").Error;
            }
            return response;
        }

        /// <summary>
        /// Renders an option file to text with OptionFileHandler.WriteOptionFile. The text is
        /// returned inline for a preview, or written to an export file and returned as a download
        /// link.
        /// </summary>
        internal static BaseResponse ProcessGetOptFileContent(SoapAnalyzer analyzer)
        {
            BaseResponse response = new BaseResponse();
            try
            {
                OptFileContentRequest request = analyzer.GetOptFileContentRequest();
                OptionFileRepository repo = new OptionFileRepository(analyzer.CustomerName);
                // A null result means the ID matched no option file, and that case is reported
                // below rather than thrown.
                OptionFile optionFile = repo.GetById(request.OptFileID, true);
                if (optionFile != null)
                {
                    OptionFileHandler handler = new OptionFileHandler(analyzer.CustomerName, _logger);
                    //Get option file content
                    string content = handler.WriteOptionFile(optionFile);
                    // IsExport picks the form of ExportString. When false, it holds the raw text
                    // marked as Text; when true, it holds the link produced from the exported file
                    // and is marked as Link.
                    if (!request.BaseInfo.IsExport)
                    {
                        response.ExportString = content;
                        response.ExportContentType = Server.Enums.ExportContentType.Text;
                    }
                    else
                    {
                        //Export content to file
                        string generatedFile = ExportManager.Instance().ExportText(content, "OptionFile", "opt", analyzer.CustomerName);

                        //Create download link for exported file
                        string downloadLink = ExportManager.Instance().CreateDownloadLink(generatedFile, analyzer.CustomerName);
                        response.ExportString = downloadLink;
                        response.ExportContentType = Server.Enums.ExportContentType.Link;
                    }
                }
                else
                {
                    // The user-facing message speaks of a missing options file, while the log
                    // records the requested ID for diagnosis.
                    response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, "Preview is not available since options file does not exist, please check the configuration.").Error;
                    _logger.ErrorFormat("Failed to get option file preview because optionFile with id {0} does not exist", request.OptFileID);
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from parsing, loading, rendering or exporting, becomes
                // this single generic preview error.
                response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, "Failed to get option file preview").Error;
                _logger.Error("Failed to get option file preview", ex);
            }

            return response;
        }

        /// <summary>
        /// Validates a request to tag a usage session with a project. The checks run in order:
        /// project, username, user (created if unknown), then either the process or the feature,
        /// then workstation, then process start time. The first failure sets Error and skips the
        /// checks after it. On success the request is stored; on failure a console alert is raised
        /// instead.
        /// </summary>
        internal static BaseResponse ProcessSetProjectToSession(SoapAnalyzer analyzer)
        {
            BaseResponse response = new BaseResponse();
            try
            {
                // The as cast yields null for any other request type. The first member access then
                // throws into the catch below, which returns the generic error.
                SetProjectToUsageSessionRequest request = analyzer.Request as SetProjectToUsageSessionRequest;

                // Collects each validated value; it is persisted only if every check passes.
                ProjectToSessionRequest projectToSessionRequest = new ProjectToSessionRequest();
                ProjectRepository projectRepository = new ProjectRepository(analyzer.CustomerName);
                Project project = projectRepository.GetById(request.ProjectID);
                if (project == null)
                {
                    _logger.ErrorFormat("Failed to process Set Project To Usage Session request: Invalid Project ID: {0}", request.ProjectID);
                    response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, string.Format("Failed to process SetProjectToUsageSession API method: The specified project id: {0} is invalid.", request.ProjectID)).Error;
                }
                else
                {
                    projectToSessionRequest.Project = project;

                    if (string.IsNullOrWhiteSpace(request.Username))
                    {
                        _logger.Error("Failed to process Set Project To Usage Session request: username is empty");
                        response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, "Failed to process SetProjectToUsageSession API method: The username was not specified.").Error;
                    }
                    else
                    {
                        UserRepository userRepository = new UserRepository(analyzer.CustomerName);
                        User user = userRepository.GetByUserName(request.Username, _logger);
                        // Unknown usernames are not rejected. A new user is created with the
                        // ProjectToSessionAssignment source and added before the request
                        // continues.
                        if (user == null)
                        {
                            _logger.Info($"Unknown user: {request.Username}. Adding to jalderen_users table");
                            user = new User(request.Username, EntityCreationSource.ProjectToSessionAssignment);
                            user.Add(analyzer.CustomerName, true);
                        }
                        projectToSessionRequest.User = user;

                        // A by-process request must name a monitored process that exists. Every
                        // other request is treated as by-feature.
                        if (request is SetProjectToUsageSessionByProcessRequest)
                        {
                            SetProjectToUsageSessionByProcessRequest processRequest = request as SetProjectToUsageSessionByProcessRequest;
                            if (string.IsNullOrWhiteSpace(processRequest.ProcessName))
                            {
                                _logger.Error("Failed to process Set Project To Usage Session request: Process name is empty");
                                response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, "Failed to process SetProjectToUsageSession API method: The process name was not specified.").Error;
                            }
                            else
                            {
                                MonitoredProcessRepository processRepository = new MonitoredProcessRepository(analyzer.CustomerName);
                                DAL.Domain.MonitoredProcess process = processRepository.GetByName(processRequest.ProcessName, false);
                                if (process == null)
                                {
                                    _logger.ErrorFormat("Failed to process Set Project To Usage Session request: Invalid Process Name: {0}", processRequest.ProcessName);
                                    response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, string.Format("Failed to process SetProjectToUsageSession API method: The specified process: {0} was not configured in the system.", processRequest.ProcessName)).Error;
                                }
                                else
                                {
                                    projectToSessionRequest.Process = process;
                                }
                            }
                        }
                        else
                        {
                            // If the request is neither subtype, this cast yields null. The
                            // FeatureName access then throws and ends in the catch block.
                            SetProjectToUsageSessionByFeatureRequest featureRequest = request as SetProjectToUsageSessionByFeatureRequest;

                            if (string.IsNullOrWhiteSpace(featureRequest.FeatureName))
                            {
                                _logger.Error("Failed to process Set Project To Usage Session request: Feature name is empty");
                                response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, "Failed to process SetProjectToUsageSession API method: The feature name was not specified.").Error;
                            }
                            else
                            {
                                LicenseRepository licenseRepository = new LicenseRepository(analyzer.CustomerName);
                                // A feature counts as configured when at least one license matches
                                // its name with the "AllVersions" attribute; a null or empty list
                                // rejects it.
                                IList<License> licenses = licenseRepository.GetByAttributes(featureRequest.FeatureName, "AllVersions", null, null, null);
                                if (licenses == null || licenses.Count == 0)
                                {
                                    _logger.ErrorFormat("Failed to process Set Project To Usage Session request: Invalid Feature Name: {0}", featureRequest.FeatureName);
                                    response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, string.Format("Failed to process SetProjectToUsageSession API method: The specified feature: {0} was not configured in the system.", featureRequest.FeatureName)).Error;
                                }
                                else
                                {
                                    projectToSessionRequest.FeatureName = featureRequest.FeatureName;
                                }
                            }
                        }

                        // Workstation and start time are checked only when no error has occurred
                        // so far, so at most one error is ever reported.
                        if (response.Error == null)
                        {
                            if (string.IsNullOrWhiteSpace(request.Workstation))
                            {
                                _logger.Error("Failed to process Set Project To Usage Session request: Workstation cannot be empty");
                                response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, "Failed to process SetProjectToUsageSession API method: Workstation was not specified.").Error;
                            }
                            else
                            {
                                // Workstation names are lowercased with the current culture before
                                // storing; for example, "LAB-PC07" becomes "lab-pc07".
                                projectToSessionRequest.Workstation = request.Workstation.ToLower();

                                if (request.ProcessStartTimeUTC == null)
                                {
                                    _logger.Error("Failed to process Set Project To Usage Session request: Process Start Time cannot be empty");
                                    response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, "Failed to process SetProjectToUsageSession API method: Process Start Time was not specified.").Error;
                                }
                                else
                                {
                                    // The stored start time is the DateTime of the supplied UTC
                                    // value.
                                    projectToSessionRequest.ProcessStartTime = request.ProcessStartTimeUTC.DateTime;
                                }
                            }
                        }
                    }
                }

                // This is the single point where the method either stores the request or records
                // the failure.
                if (response.Error == null)
                {
                    projectRepository.AddProjectToSessionRequest(projectToSessionRequest);
                }
                else
                {
                    // The alert uses the error message as its title, Notice severity, the current
                    // UTC time and source API. Its description shows the username and workstation,
                    // with null replaced by empty text. An exception path skips this block, so
                    // exceptions produce no alert.
                    ConsoleAlertRepository alertRepository = new ConsoleAlertRepository(analyzer.CustomerName);
                    alertRepository.Add(new ConsoleAlert
                    {
                        AlertTitle = response.Error.Message,
                        Severity = AlertSeverity.Notice.ToString(),
                        DeliveryTimeUTC = DateTime.UtcNow,
                        Description = $"Username: {request.Username ?? string.Empty} \nWorkstation:{request.Workstation ?? string.Empty}",
                        Source = AlertSource.API
                    });
                }
            }
            catch (Exception ex)
            {
                // This catch also covers failures while writing the request or the alert, and it
                // replaces any earlier specific error with a generic one.
                _logger.Error("Failed to process Set Project To Usage Session request", ex);
                response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, "Failed to process SetProjectToUsageSession API method").Error;
            }

            return response;
        }

        /// <summary>
        /// Lists the projects recorded for one usage session, with their start and end dates
        /// converted from UTC to the system time zone indicated by the request header.
        /// </summary>
        internal static GetProjectsUsageResponse ProcessGetProjectsUsage(SoapAnalyzer analyzer)
        {
            GetProjectsUsageResponse response = new GetProjectsUsageResponse();
            try
            {
                GetProjectsUsageRequest request = analyzer.GetRequest<GetProjectsUsageRequest>();

                LicenseInUseRepository inUseRepository = new LicenseInUseRepository(analyzer.CustomerName);
                IList<ProjectUsageVO> projectUsages = inUseRepository.GetProjectsUsage(request.UsageSessionID);
                // With no rows, ProjectsUsage is left unset and no error is returned.
                if (projectUsages != null && projectUsages.Count > 0)
                {
                    response.ProjectsUsage = projectUsages
                        .Select(pu => new ProjectUsageDisplay
                        {
                            Project = new ProjectDisplay
                            {
                                Id = pu.ProjectID,
                                Name = pu.ProjectName
                            },
                            StartDateUTC = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(pu.StartDateUTC, analyzer.ReqHeader),
                            EndDateUTC = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(pu.EndDateUTC, analyzer.ReqHeader)
                        }).ToList();

                    // For a current session, an open final entry gets the present moment as its
                    // end. For example, a project started at 09:00 with no end, queried at 11:30
                    // UTC, shows an end of 11:30 converted to local time. The entry affected is
                    // the last one in the order the repository returned.
                    if (request.IsCurrent && response.ProjectsUsage.Last().EndDateUTC == null)
                        response.ProjectsUsage.Last().EndDateUTC = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(DateTime.UtcNow, analyzer.ReqHeader);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process Get Projects Usage request", ex);
                response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, "Failed to process GetProjectsUsage API method").Error;

            }
            return response;
        }

        /// <summary>
        /// Returns router groups only when the router is licensed for the customer; otherwise it
        /// returns early with a Licence error before reading the request.
        /// </summary>
        internal static RouterGroupsResponse ProcessGetRouterGroups(SoapAnalyzer analyzer)
        {
            RouterGroupsResponse response = new RouterGroupsResponse();
            try
            {
                if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRouterLicensed)
                {
                    _logger.Error("The router is not licensed");
                    response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.Licence, "The router is not licensed").Error;
                    return response;
                }

                var request = analyzer.GetRequest<RouterGroupsRequest>();
                var repo = new RouterGroupsRepository(analyzer.CustomerName);

                IList<DAL.Domain.Router.RouterGroup> dbRouterGroups = null;
                // One session serves both the query and the mapping, and it is disposed when the
                // using block ends.
                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                {
                    // Without components, every group is returned and GroupIDs is ignored. With
                    // components, only the listed IDs are fetched, together with their routers and
                    // instructions.
                    if (!request.IncludeGroupComponents)
                    {
                        dbRouterGroups = repo.GetAll(session);
                    }
                    else
                    {
                        dbRouterGroups = repo.GetByIds(session, request.GroupIDs, includeRouters: true, includeInstructions: true);
                    }

                    // The mapping runs inside the using block because each RouterGroup is built
                    // with the open session. A null repository result yields a null list rather
                    // than an empty one.
                    response.RouterGroups = dbRouterGroups == null ? null : dbRouterGroups.Select(g => new RouterGroup(g, session, request.IncludeGroupComponents, analyzer.ReqHeader)).ToList();

                }

            }
            catch (Exception ex)
            {
                // Any failure, including a session-open or mapping error, is reported with the
                // generic ObjectNotFound message.
                _logger.Error($"Failed to process Get Router Groups request", ex);
                response.Error = SoapBuilder.BuildErrorMessage(Shared.Enums.MessageErrorCodes.ObjectNotFound, "Failed to process Get Router Groups request").Error;
            }

            return response;
        }
    }
}
