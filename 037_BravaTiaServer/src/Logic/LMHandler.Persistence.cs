using log4net;
using NHibernate;
using Newtonsoft.Json;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.LicenseUsageLogic;
using BravaTia.Server.Utils;
using BravaTia.Server.Utils.ErrorReport;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using User = BravaTia.LicenseManager.Plugin.Common.User;

namespace BravaTia.Server.Logic
{
    /// <summary>
    /// Master Service (also) utilizes LMHandler.
    /// The Analysis phase of LMHandler is utilizied by master and by slave
    /// The Handling phase of LMHandler is only utilized by master
    /// </summary>
    public partial class LMHandler
    {
        private void HandleWorkstationOfNewSessions(HashSet<LicenseInUseHS> newSessionsDetected)
        {
            ComputerService computerService = CustomerMapper.Map[_customerName].ComputerService;
            foreach (var workStation in newSessionsDetected.Select(liu => liu.Workstation.ToLower()).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList())
            {
                computerService.Post(workStation);
            }
        }

        private void HandleUsersOfNewSessions(HashSet<LicenseInUseHS> newSessionsDetected)
        {
            _lmLogger.InfoFormat("Start persisting users");
            var userNames = newSessionsDetected.Select(liu => liu.UserName).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
            int newUsersCount = 0;
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            {
                var cache = BravaTia.Server.DAL.Cache.UserHeaderCache.Create(session, _customerName);
                var batchLoadResult = cache.BatchLoad(_customerName, userNames);
                _lmLogger.InfoFormat(String.Format("{0} users already in cache, {1} users loaded to cache (of total:{2}) ", batchLoadResult.Item1, batchLoadResult.Item2, userNames.Count));
                foreach (var userName in userNames)
                {
                    lock (Locker.GetLock(userName))
                    {
                        if (cache.Get(userName) == null)
                        {
                            DAL.Domain.User user = new DAL.Domain.User(userName, EntityCreationSource.LicenseUsage) { Groups = new List<DAL.Domain.Group> { DAL.Repositories.GroupRepository.BravaTiaEveryoneGroup } };
                            user.Add(_customerName);
                            newUsersCount++;
                        }
                    }
                }
            }

            _lmLogger.InfoFormat(String.Format("End persisting {0} new users", newUsersCount));
        }

        private void UpdateAuditActionsInDataBase(IList<IAuditLogAction> auditActions)
        {
            try
            {
                if (auditActions != null && auditActions.Count > 0)
                {
                    UserRepository userRepository = new UserRepository(_customerName);
                    LogAuditActionRepository logAuditActionRepository = new LogAuditActionRepository(_customerName);
                    LicenseRepository licenseRepository = new LicenseRepository(_customerName);
                    LicenseInUseRepository licenseInUseRepository = new LicenseInUseRepository(_customerName);

                    var samUser = userRepository.GetByUserName(User.ActivatedLicensesUserName, _lmLogger);
                    foreach (var auditAction in auditActions)
                    {
                        if (auditAction.AuditActionType == AuditLogAction.BORROW)
                        {
                            DAL.Domain.User actingUser = userRepository.GetByUserName(auditAction.ActingUserName, _lmLogger);

                            if (actingUser == null)
                            {
                                _lmLogger.Info($"Unknown user: {auditAction.ActingUserName}. Adding to jalderen_users table");
                                actingUser = new DAL.Domain.User(auditAction.ActingUserName, EntityCreationSource.LicenseUsage);
                                actingUser.Add(_customerName, true);
                            }

                            IList<DAL.Domain.License> license = licenseRepository.GetByAttributes(auditAction.FeatureName, null, _configServer.Description, auditAction.Vendor, null, null);
                            if (license != null && license.Count > 0)
                            {
                                BorrowDetails borrowDetails = new BorrowDetails()
                                {
                                    ActingUser = actingUser,
                                    ActionDateUTC = auditAction.ActionDateUTC,
                                    ExpirationDateUTC = auditAction.ExpirationDateUTC,
                                    FeatureName = auditAction.FeatureName,
                                    FeatureVersion = auditAction.FeatureVersion,
                                    Workstation = auditAction.Workstation
                                };

                                borrowDetails.ParentLicense = license[0];
                                logAuditActionRepository.Add(borrowDetails);

                                //update current LIU if the borrows correspond to a current session
                                LicenseInUseHS liu = licenseInUseRepository.GetCurrentByAttributes(borrowDetails.ParentLicense.ToLicenseHeader(), samUser.ToUserHeader(), borrowDetails.ActionDateUTC, borrowDetails.Workstation);
                                var liuHs = licenseInUseRepository.GetHistoricByAttributes(borrowDetails.ParentLicense.ToLicenseHeader(), samUser, borrowDetails.ActionDateUTC, borrowDetails.Workstation);

                                if (liu != null)
                                {
                                    liu.LicenseUser = actingUser;
                                    liu.LingerTime = (int)(borrowDetails.ExpirationDateUTC - borrowDetails.ActionDateUTC).TotalSeconds;
                                    licenseInUseRepository.Update(liu);
                                }

                                if (liuHs != null)
                                {
                                    liuHs.LicenseUser = actingUser;
                                    licenseInUseRepository.Update(liuHs);
                                }
                            }
                            else
                            {
                                _lmLogger.Error($"Cannot add borrow details because no license was found in the inventory with feature name: {auditAction.FeatureName}, vendor: {auditAction.Vendor} and license server: {_configServer.Description}");
                            }
                        }
                        else if (auditAction.AuditActionType == AuditLogAction.BORROW_RETURN)
                        {
                            DAL.Domain.User actingUser = userRepository.GetByUserName(auditAction.ActingUserName, _lmLogger);
                            IList<DAL.Domain.License> license = licenseRepository.GetByAttributes(auditAction.FeatureName, null, _configServer.Description, auditAction.Vendor, null, null);
                            if (license != null && license.Count > 0)
                            {
                                logAuditActionRepository.RemoveByAttributes(license[0], actingUser, auditAction.Workstation);
                            }
                        }
                    }
                }
                else
                {
                    _lmLogger.Debug("No data sent in message");
                }

            }
            catch (Exception ex)
            {
                _lmLogger.Error("Error updating license manager audit log message in DB", ex);
            }
        }

        private void PrepareStatistics(ILicenseManagerAnalysis serverAnalysis, DateTime outputExecutionTime,
            out IList<FeatureUsageStatistics> currentFeatureStatistics,
            out IList<FeatureUsageStatistics> relevantStatistics)
        {
#if DEBUG
            var sw = Stopwatch.StartNew();
#endif
            using (new LogStageNamer("PrepareStatistics"))
            {
                currentFeatureStatistics = ParseFeatureStatistics(serverAnalysis, outputExecutionTime);
                if (_lastFeatureUsageStatisticsList == null || _lastFeatureUsageStatisticsList.Count == 0)
                {
                    FeatureUsageStatisticsRepository featureUsageStatisticsRepository = new FeatureUsageStatisticsRepository(_customerName);
                    _lastFeatureUsageStatisticsList = featureUsageStatisticsRepository.GetUsageStatistics(_configServer);
                }

                relevantStatistics = _lastFeatureUsageStatisticsList.Concat(currentFeatureStatistics).ToList();
            }
#if DEBUG
            _lmLogger.FatalFormat("Time taken: {0} ms", sw.ElapsedMilliseconds);
#endif
        }

        private void Validate(ILicenseManagerAnalysis serverAnalysis, DateTime outputExecutionTime,
            IList<DAL.Domain.License> licensesInDB,
            IList<FeatureUsageStatistics> relevantStatistics,
            LicenseSessionsData sessionsData)
        {
            ValidateEndTimes(sessionsData.ClosedSessionsDetected);

#if DEBUG
            var sw = Stopwatch.StartNew();
#endif
            using (new LogStageNamer("ValidationAlgorithm"))
            {
                IList<DAL.Domain.LicenseQuantity> licenseQuantities = null;
                LicenseRepository lr = new LicenseRepository(_customerName);
                licenseQuantities = lr.GetLicenseQuantitiesByServer(_configServer, GetPrevExecutionTime(outputExecutionTime), outputExecutionTime);

                UsageValidationLogic validationLogic = new UsageValidationLogic(_customerName, _configServer,
                    outputExecutionTime, licensesInDB, serverAnalysis.Features, sessionsData,
                    CurrentRequest.IsLogsOnly && _lmPlugin.FeatureUsageStatisticsSupport.IsFeatureUsageStatisticsSupported, 
                    _lmPlugin.FeatureUsageStatisticsSupport.FeatureLevelKeyType, _lmLogger, relevantStatistics,
                    licenseQuantities, GetPrevExecutionTime(outputExecutionTime), CurrentRequest);
                validationLogic.Validate();
            }
#if DEBUG
            _lmLogger.FatalFormat("Time taken: {0} ms", sw.ElapsedMilliseconds);
#endif
        }

        public void ValidateEndTimes(HashSet<LicenseInUseHS> closedSessionsDetected)
        {
            bool isSevereIssue = false;
            int endBeforeStartIssuesAbove5SecCount = 0;
            Incident incident = new Incident(ErrorType.SessionDates, "Problem in sessions dates");
            foreach (var session in closedSessionsDetected)
            {
                if (session.EndTime != null && session.EndTime < session.StartTime)
                {
                    double secondsDiff = session.StartTime.Subtract(session.EndTime.Value).TotalSeconds;
                    if (secondsDiff > 5)
                    {
                        endBeforeStartIssuesAbove5SecCount++;
                        if (secondsDiff > 15)
                        {
                            _lmLogger.ErrorFormat("Error validating closing times for session: [{0}]. Start time: {1}. End time: {2}. Setting end time = start time", session, session.StartTime, session.EndTime);
                        }
                        else
                        {
                            _lmLogger.WarnFormat("Warning validating closing times for session: [{0}]. Start time: {1}. End time: {2}. Setting end time = start time", session, session.StartTime, session.EndTime);
                        }
                        incident.Add("Original end time", session.EndTime);
                        isSevereIssue = secondsDiff > 61;
                        incident.Add("EndBeforeStart", session);
                    }
                    else
                    {
                        _lmLogger.InfoFormat("Validating closing times for session: [{0}]. Small gap. Start time: {1}. End time: {2}. Setting end time = start time", session, session.StartTime, session.EndTime);
                    }
                    session.EndTime = session.StartTime;
                }
            }
            if (endBeforeStartIssuesAbove5SecCount > 2 || isSevereIssue)
            {
                CurrentRequest.ErrorDataCollector.AddIncident(incident);
            }
        }

        internal void Complete(DateTime outputExecutionTime,
            IList<ILogAction> actions,
            IList<DAL.Domain.License> licensesInDB,
            LicenseSessionsData sessionsData)
        {
#if DEBUG
            var sw = Stopwatch.StartNew();
#endif
            using (new LogStageNamer("Completion"))
            {
                int actionCount = 0;
                IList<OrderedLogAction> allActions = new List<OrderedLogAction>();
                if (_actionsToKeepForNextCycle != null && _actionsToKeepForNextCycle.Count > 0)
                {
                    allActions = _actionsToKeepForNextCycle.Select(la => new OrderedLogAction(actionCount++, la)).ToList();
                }
                _actionsToKeepForNextCycle = actions.Where(a => a.ActionTimeUtc > outputExecutionTime).ToList();
                actions = actions.Except(_actionsToKeepForNextCycle).ToList();
                if (actions != null && actions.Count > 0)
                {
                    allActions = allActions.Concat(actions.Select(la => new OrderedLogAction(actionCount++, la)).ToList()).ToList();
                }

                if (allActions.Count > 0)
                {
                    DataCompletion dc = new DataCompletion(_customerName, _configServer, outputExecutionTime, allActions, sessionsData, licensesInDB, _lmLogger, GetPrevExecutionTime(outputExecutionTime));
                    dc.Complete();
                }
                else
                {
                    _lmLogger.Debug("No Actions relevant for completion");
                }
            }
#if DEBUG
            _lmLogger.FatalFormat("Time taken: {0} ms", sw.ElapsedMilliseconds);
#endif
        }

        private DateTime GetPrevExecutionTime(DateTime outputExecution)
        {
            DateTime prevExecutionTime;
            if (_lastFeatureUsageStatisticsList != null && _lastFeatureUsageStatisticsList.Count > 0)
            {
                prevExecutionTime = _lastFeatureUsageStatisticsList.First().ExecutionTimeUtc;
            }
            else if (_configServer.RecentSuccessfulQueryDateUTC != null)
            {
                prevExecutionTime = _configServer.RecentSuccessfulQueryDateUTC.Value;
            }
            else if(!_readingDemoData)
            {
                prevExecutionTime = outputExecution.AddMinutes(-1);
            }
            else
            {
                prevExecutionTime = outputExecution.AddYears(-2);   //demo data, full run has no prev execution
                _lmLogger.InfoFormat($"Running in demo (jalderen_test) mode. No Recent Successful Query date. Will assume that Recent Successful Query date is :{prevExecutionTime} in order to get full usage");
            }
            return prevExecutionTime;
        }

        private void PersistUsage(ILicenseManagerAnalysis serverAnalysis, DateTime outputExecutionTime,
            LicenseSessionsData sessionsData,
            IList<FeatureUsageStatistics> currentFeatureStatistics,
            IList<DAL.Domain.License> licensesInDB)
        {
            using (new LogStageNamer("PersistUsage"))
            {
                bool isLiveMonitoringVersion = ServerTools.IsLiveMonitoringVersion();
                using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                using (ITransaction transaction = session.BeginTransaction())
                {
                    try
                    {
                        _lastActiveAgentUsersList = new List<VO.UserWorkstation>();
                        LicenseInUseRepository licenseInUseRepository = new LicenseInUseRepository(_customerName);
                        _lmLogger.InfoFormat($"{(isLiveMonitoringVersion ? "Deleting" : "Persisting")} {sessionsData.CandidateCloseSessions.Count} candidate Closed sessions for outputExecutionTime:{outputExecutionTime} ");
                        if (sessionsData.CandidateCloseSessions.Count > 0)
                        {
                            if (isLiveMonitoringVersion)
                            {
                                licenseInUseRepository.DeleteCurrentSessionsForLiveMonitoring(sessionsData.CandidateCloseSessions.Select(s => s.ID.Value).ToList(), session).GetAwaiter().GetResult();
                            }
                            else
                            {
                                licenseInUseRepository.UpdateSessions(session, sessionsData.CandidateCloseSessions);
                            }
                        }

                        _lmLogger.InfoFormat($"{(isLiveMonitoringVersion ? "Deleting" : "Persisting")} {sessionsData.ClosedSessionsDetected.Count} closed sessions for outputExecutionTime:{outputExecutionTime} ");
                        if (sessionsData.ClosedSessionsDetected.Count > 0)
                        {
                            if (isLiveMonitoringVersion)
                            {
                                licenseInUseRepository.DeleteCurrentSessionsForLiveMonitoring(sessionsData.ClosedSessionsDetected.Select(s => s.ID.Value).ToList(), session).GetAwaiter().GetResult();
                            }
                            else
                            {
                                licenseInUseRepository.CloseSessions(session, sessionsData.ClosedSessionsDetected);
                            }
                        }

                        _lmLogger.InfoFormat($"Persisting {sessionsData.UpdatedSessionsDetected.Count} updated sessions for outputExecutionTime:{outputExecutionTime} ");
                        if (sessionsData.UpdatedSessionsDetected.Count > 0)
                        {
                            _lastActiveAgentUsersList.AddRange(GetActiveAgentUsersWorkstations(sessionsData.UpdatedSessionsDetected));
                            licenseInUseRepository.UpdateSessions(session, sessionsData.UpdatedSessionsDetected);
                        }

                        _lmLogger.InfoFormat($"Persisting {sessionsData.NewSessionsDetected.Count} new sessions for outputExecutionTime:{outputExecutionTime} ");
                        if (sessionsData.NewSessionsDetected.Count > 0)
                        {
                            _lastActiveAgentUsersList.AddRange(GetActiveAgentUsersWorkstations(sessionsData.NewSessionsDetected));
                            foreach (LicenseInUseHS liu in sessionsData.NewSessionsDetected)
                            {
                                UsagePersistenceHandler uph = UsagePersistenceHandler.Create(liu.CreationSource, liu, _customerName, _lmLogger);
                                uph.HandleStart(liu, session);
                                licenseInUseRepository.Add(session, liu);
                            }
                        }

                        if (!isLiveMonitoringVersion)
                        {
                            _lmLogger.InfoFormat($"Persisting {sessionsData.NewDenials.Count} new completion denials for outputExecutionTime:{outputExecutionTime} ");
                            bool trackTrueDenialsOnly;
                            if (!Boolean.TryParse(CustomerMapper.Map[_customerName].Config.GetConfig(TrackTrueDenialsOnlyConfigName)?.ConfigVal, out trackTrueDenialsOnly))
                            {
                                trackTrueDenialsOnly = true;// by default
                            }
                            if (trackTrueDenialsOnly)
                            {
                                sessionsData.DirectDenial = sessionsData.DirectDenial.Where(x => x.IsFalseDenial != '1').ToList();
                            }
                            //remove overlap between lists:
                            FilterDuplicateDenials(ref sessionsData.DirectDenial, ref sessionsData.NewDenials);

                            PendingDenialRepository pendingDenialRepository = new PendingDenialRepository(_customerName);
                            if (sessionsData.NewDenials.Count > 0)
                            {
                                DenialRepository denialRepository = new DenialRepository(_customerName);
                                LMHost denialsHost = MasterPortHandler.GetHost();
                                foreach (CompletionDenial denial in sessionsData.NewDenials)
                                {
                                    DenialPersistenceHandler dph = new DenialPersistenceHandler(_customerName, _lmLogger, denial, denialsHost, ConfigServer);
                                    Denial d = dph.CreatePersistenceObject(session);
                                    denialRepository.Add(session, d, licensesInDB);
                                    if (AddToPendingDenialTable(denialsHost, d))
                                    {
                                        pendingDenialRepository.Add(session, d);
                                    }
                                }
                            }
                            _lmLogger.InfoFormat($"Persisting {sessionsData.DirectDenial.Count} new direct denials for outputExecutionTime:{outputExecutionTime} ");
                            if (sessionsData.DirectDenial.Count > 0 && IsMaster(MasterPortHandler))
                            {
                                var res = sessionsData.DirectDenial.Select(d => new CompletionDenial(d, DenialStatus.TrueDenial)).ToList();
                                MasterPortHandler.HandleDenials(new DenialRepository(_customerName), res, pendingDenialRepository, licensesInDB);
                            }
                        }
                        PersistFeatureStatistics(session, _configServer, currentFeatureStatistics);
                        _lastActiveAgentUsersList = _lastActiveAgentUsersList.Distinct().ToList();
                        HandleActiveAgentSessions();
                        transaction.Commit();
                        CustomerMapper.Map[_customerName].CustomerFeaturesStatisticsCache.RefreshFeatures(sessionsData.GetChangedLicenseIDs(), true);
                        SetLastFeatureStatistics(currentFeatureStatistics);
                    }

                    catch (Exception e)
                    {
                        _lmLogger.Error("Failed persisting usage !!", e);
                        transaction.Rollback();
                        _lmPlugin.Analyzer.ResetPreAnalyze();
                        Incident incident = new Incident(ErrorType.PersistUsage, "Persist Usage failure", e);
                        incident.Add("LicenseManagerAnalysis", serverAnalysis);
                        incident.Add("LicenseSessionsData", sessionsData);
                        incident.Add("FeatureUsageStatistics", currentFeatureStatistics);
                        CurrentRequest.ErrorDataCollector.AddIncident(incident);

                    }
                }
            }
        }
        private List<VO.UserWorkstation> GetActiveAgentUsersWorkstations(HashSet<LicenseInUseHS> sessions)
        {
            return sessions.Where(us => us.ParentLicense.RequiresActiveAgent == '1').Select(us => new VO.UserWorkstation() { UserName = us.LicenseUser.UserName, Workstation = us.Workstation }).ToList();
        }
        internal static bool AddToPendingDenialTable(LMHost denialsHost, Denial denial)
        {
            return denialsHost.LicServer.RelatedServersExist == '1' && (denial.IsFalseDenial != '1' && denial.DenialID > 0);
        }
    }
}
