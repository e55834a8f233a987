/*
 * Builds the reply to an agent's periodic alive message. The constructor registers or refreshes
 * the sender's active-user record and creates repositories scoped to the customer. HandleRequest
 * then authenticates the session and appends the agent policy. It may also append the
 * monitored-process list, and it delivers and deletes pending license invitations. When project
 * billing applies, it attaches the agent's project to the user's license usage and may ask the
 * agent to check its project state. Any exception inside HandleRequest is logged and returned as
 * an error reply rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using BravaTia.Shared.XML;
using log4net;
using BravaTia.Server.DAL;
using SeltaNo.Shared;
using ServerTools = BravaTia.Server.Utils.ServerTools;

namespace BravaTia.Server.Listeners
{
    internal sealed class AgentAliveRequestHandler : IRequestHandler<XmlUlmContext>
    {
        #region Private Properties

        private const Int32 LastHeartbitInterval = 300;

        private AgentListenerRequestContext Context { get; }
        /// <summary>
        /// Read from the licensing manager on every access, so a licensing change is seen by the
        /// next check.
        /// </summary>
        private Boolean IsProjectBillingLicensed => Context.LicensingManager.IsProjectBillingLicensed;
        private ILog Logger { get; }
        private ActiveAgentUserHeader ActiveAgentUser { get; }

        private MonitoredProcessService MonitoredProcesses { get; }
        private LicenseInUseRepository LicenseInUseRepository { get; }
        private ProjectRepository ProjectRepository { get; }
        private ProjectUsagesService ProjectUsagesService { get; }
        private string CustomerName => Context.Analyzer.CustomerName;

        #endregion

        #region Public Methods

        public AgentAliveRequestHandler(AgentListenerRequestContext context, ILog logger = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            Context = context;
            Logger = logger ?? LogManager.GetLogger(typeof(AgentAliveRequestHandler));
            MonitoredProcesses = context.CustomerMapper.MonitoredProcesses;
            LicenseInUseRepository = new LicenseInUseRepository(CustomerName);
            ProjectRepository = new ProjectRepository(CustomerName);
            // The alive message creates or refreshes the user's active-agent record as soon as the
            // handler is built, before HandleRequest runs. ProjectUsagesService on the next line
            // needs this record, so the order must stay.
            ActiveAgentUser = context.CustomerMapper.ActiveAgentUserService.AddOrUpdate(context.Analyzer.GetAgent());
            // Receives the logger argument as passed, which may be null, not the fallback stored
            // in Logger.
            ProjectUsagesService = new ProjectUsagesService(ActiveAgentUser, Context.CustomerMapper.Config, context.CustomerMapper.CustomerName, logger);
        }

        /// <summary>
        /// Handle messages 
        /// </summary>
        public XmlUlmContext HandleRequest()
        {
            try
            {
                var serverConfig = Context.CustomerMapper.Config;

                // Yields "0" when ACL is off or verification throws, so the reply is still built.
                var sessionID = AuthenticateAndGetSessionID();

                var unReportedSoftwareList = Context.CustomerMapper.UnreportedSotwareList;

                var policy = AgentPolicy.CreateFromConfig(serverConfig);
                var result = XMLBuilder.CreateContext();
                // The policy message is appended first; every later section is added to the same
                // context.
                XMLBuilder.AppendAgentPolicyMessage(result, policy, Context.IsLightVersion, Context.JalderenVersion, sessionID, unReportedSoftwareList);


                var featureLastUpdated =
                    serverConfig.GetDateTime("process_features_last_update");
                // The agent's last process update time is read only when the server has a feature
                // update time; otherwise it stays null.
                var processLastUpdated = featureLastUpdated.HasValue
                    ? Context.Analyzer.GetRecentMonitoredProcessUpdateUTC()
                    : (DateTime?)null;
                // The list is sent when either timestamp is missing or the server's features
                // changed after the agent's last update. Example: features at 10:00 and agent at
                // 09:00 sends the list; agent at 11:00 skips it.
                if (!featureLastUpdated.HasValue || !processLastUpdated.HasValue ||
                    featureLastUpdated > processLastUpdated)
                {
                    // Keeps enabled processes that at least one licensed mode can use.
                    // Active-agent licensing covers release methods other than HandleClosedOnly.
                    // Actual-usage licensing needs idle-time tracking. Unmanaged-process licensing
                    // needs the IsFake flag.
                    var monitoredProcesses =
                        MonitoredProcesses.GetAll()
                            .Where(process => CharBool.IsTrue(process.Enabled))
                            .Where(process =>
                                (Context.LicensingManager.IsActiveAgentLicensed &&
                                 process.ReleaseMethod != LicenseReleaseMethod.HandleClosedOnly)
                                ||
                                (Context.LicensingManager.IsActualUsageLicensed && process.TrackIdleTimes.IsOne())
                                || (Context.LicensingManager.IsUnmanagedProcessesLicensed &&
                                    process.IsFake.IsOne())).ToList();
                    XMLBuilder.AppendMonitoredLicenseListMessage(result, monitoredProcesses);
                }

                // This call deletes the invitations it reads, so a freed license is reported in
                // one reply only.
                var reservedLicenses = LookForReservedLicenses();

                if (!reservedLicenses.IsNullOrEmpty())
                {
                    Logger.InfoFormat("Attaching notification of {0} free licenses that were invited by user: {1}", reservedLicenses.Count, ActiveAgentUser.User.UserName);
                    XMLBuilder.AppendFreeLicenseMessage(result, reservedLicenses);
                }

                // Stays true unless the BravaTia projects implementation is used and the agent's
                // project ID is missing or disabled. False forces the project-state message below.
                var allowAddProject = true;
                if (IsProjectBillingLicensed && policy.LogProjectInformation)
                {
                    Logger.InfoFormat("Logging projects information option for user: {0} is set", ActiveAgentUser);
                    // Project usage is updated only when the user's workstation has features.
                    if (ProjectUsagesService.FeaturesExistForUserWorkstation())
                    {
                        int? projectId = null;
                        if (policy.UseBravaTiaProjectsImplementation)
                        {
                            // The project comes from the ID in the agent message. A null ID or a
                            // disabled project blocks it.
                            projectId = Context.Analyzer.GetAgentProjectID();
                            allowAddProject = projectId != null && ProjectRepository.IsEnabled(projectId.Value);
                        }
                        else
                        {
                            // Otherwise the project is named by the agent's local environment. A
                            // blank value leaves projectId null.
                            var projectStr = Context.Analyzer.GetAgentLocalEnvironmentProjectValue();

                            if (!string.IsNullOrWhiteSpace(projectStr))
                            {
                                var project = ProjectRepository.GetByProjectName(projectStr);

                                if (project == null)
                                {
                                    // An unknown name creates a project only when this setting is
                                    // on; otherwise projectId stays null.
                                    if (serverConfig.GetBool("projects_add_unknown_projects", false))
                                    {
                                        projectId = AddUserProject(projectStr, ActiveAgentUser.User).ID;
                                    }
                                }
                                else
                                {
                                    projectId = project.ID;

                                    var shouldUpdate = false;

                                    if (project.Users == null)
                                    {
                                        project.Users = new List<UserHeader> { ActiveAgentUser.User };
                                        shouldUpdate = true;
                                    }
                                    else if (project.Users.All(u => !u.UserName.EqualsIgnoreCase(ActiveAgentUser.User.UserName)))
                                    {
                                        project.Users.Add(ActiveAgentUser.User);
                                        shouldUpdate = true;
                                    }

                                    if (shouldUpdate)
                                    {
                                        ProjectRepository.Update(project);
                                    }
                                }
                            }
                        }

                        Logger.DebugFormat("Updating sessions for {0} to use project id: {1}", ActiveAgentUser, projectId);

                        // Runs even when projectId is null, which updates the sessions with no
                        // project.
                        ProjectUsagesService.UpdateLicensesWithProjectId(projectId);
                    }
                    else
                    {
                        Logger.InfoFormat("No feature exist for {0}. So not considering showing projects selection window", ActiveAgentUser);
                    }
                }

                var agentMessageSendTimeUtc = Context.Analyzer.GetAgentMessageSendTimeUTC();
                // Defaults to the server start time when project settings were never changed.
                var serverProjectsConfigLastUpdated = serverConfig.GetDateTime("project_settings_last_update", BravaTia_Services.ServerStartTimeUTC).Value;
                // Sent when the agent reports no process update time, when the project settings
                // changed less than 120 seconds before the agent's send time, or when the project
                // is not allowed. Example: settings at 12:00:00 and a send at 12:01:30 give 90 s,
                // so the message is sent. A change after the send time gives a negative value,
                // which also counts.
                if (!processLastUpdated.HasValue || (agentMessageSendTimeUtc.Subtract(serverProjectsConfigLastUpdated).TotalSeconds < 120d) || !allowAddProject)
                {
                    // Without the BravaTia projects implementation the agent gets no pop-up
                    // settings and an interval of -1.
                    var showOnLicenseStartup = false;
                    var showUiPeriodically = false;
                    var poppupInterval = -1;

                    if (IsProjectBillingLicensed && policy.LogProjectInformation && policy.UseBravaTiaProjectsImplementation)
                    {
                        showOnLicenseStartup =
                            serverConfig.GetBool("show_project_ui_at_license_startup", false);

                        showUiPeriodically =
                            serverConfig.GetBool("show_project_ui_periodically", false);

                        poppupInterval =
                            serverConfig.GetInt("project_ui_poppup_interval_in_minutes", -1);
                    }

                    // The last argument is true when the agent's project was rejected.
                    XMLBuilder.AppendAgentNeedToCheckProjectStateMessage(result, showOnLicenseStartup,
                        showUiPeriodically, poppupInterval, !allowAddProject);
                }

                return result;
            }
            catch (Exception exception)
            {
                Logger.Error("Could not analyze message", exception);
                return XMLBuilder.BuildErrorMessageContext("Could not analyze message");
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Creates an agent-sourced, normal-priority project starting now in UTC, with the given
        /// user as its only member. The caller reads ID from the returned instance after Add.
        /// </summary>
        private Project AddUserProject(string projectName, UserHeader user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            Logger.InfoFormat("Unknown project: {0}. Will be added to jalderen_projects", projectName);

            var project = new Project
            {
                ProjectName = projectName,
                CreationSource = ProjectSource.Agent,
                StartDate = DateTime.UtcNow,
                Priority = ProjectPriority.Normal,
                Users = new List<UserHeader> { user }
            };

            ProjectRepository.Add(project);

            return project;
        }

        /// <summary>
        /// Returns the verified session ID only when ACL is on. Verification errors are logged and
        /// yield "0" instead of failing the request.
        /// </summary>
        private string AuthenticateAndGetSessionID()
        {
            try
            {
                if (Context.UseAcl)
                {
                    return ServerTools.VerifySessionID(Context.SenderIP, ActiveAgentUser.User, SessionCreationSource.License, CustomerName);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error authenticating agent", e);
            }

            return "0";
        }

        /// <summary>
        /// An invitation still counts when no license matching its vendor, feature, type, key and
        /// reserving user has started since it was inserted. Only one free license is reported per
        /// feature name: two valid invitations for feature X give one entry. Every fetched
        /// invitation is deleted, relevant or not.
        /// </summary>
        private List<ReservedLicense> LookForReservedLicenses()
        {
            var userName = ActiveAgentUser.User.UserName;
            var invitationRepository = new LicenseInvitationRepository(CustomerName);
            var invitations = invitationRepository.GetAvailableByUserName(userName);
            var licenseInUseRepository = LicenseInUseRepository;

            var alreadyCheckedFeatures = new List<string>();
            var availableFreeLicenses = new List<ReservedLicense>();

            if (!invitations.IsNullOrEmpty())
            {
                foreach (var invitation in invitations)
                {
                    var newLicensesSinceInvitationCreation =
                        licenseInUseRepository.GetByUserFeatureServerAndStartTime(invitation.Vendor, invitation.FeatureName, invitation.LicenseType,
                            invitation.AdditionalKey, invitation.ReservingUser, invitation.InsertDate);

                    if (newLicensesSinceInvitationCreation == null || newLicensesSinceInvitationCreation.Count == 0)
                    {
                        var featureName = invitation.FeatureName;

                        if (!alreadyCheckedFeatures.Contains(featureName))
                        {
                            alreadyCheckedFeatures.Add(featureName);

                            availableFreeLicenses.Add(new ReservedLicense
                            {
                                Feature = featureName,
                                Vendor = invitation.Vendor,
                                AvailableTimeUTC = invitation.AvailableTimeUTC.Value
                            });

                            Logger.InfoFormat("License {0} requested by {1} is now available", featureName, userName);
                        }
                    }
                    else
                    {
                        Logger.InfoFormat("Invitation: [{0}] is not relevant any more since user: {1} consumed the feature after invitation was created in: {2}", invitation, userName, invitation.InsertDate);
                    }
                }

                Logger.DebugFormat("Removing {0} invitations for user {1}", invitations.Count, userName);

                invitationRepository.Delete(invitations);
            }

            return availableFreeLicenses;
        }
        #endregion
        
        /// <summary>
        /// Holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
