/*
 * Handles the messages routers send to the server: handshake, keep-alive, routing-map apply
 * status, activity logs and statistics. Each handler opens an NHibernate session and transaction
 * for the message's customer, loads the router, writes its changes and commits. Apart from
 * RouterReportStatistics, each handler catches and logs its exceptions, and handshake and
 * keep-alive failures also raise a console alert through RouterAlertHelper. Handshake and
 * keep-alive build the routing map from the router's group instructions with BuildRoutingMap and
 * stamp RouterStatus.RouteInstructionsLastSentUtc. Keep-alive compares that stamp with the group's
 * LastConfigurationUpdatedUTC to decide whether to send the map again.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Services.DataContracts.Router;
using System;
using BravaTia.Server.DAL.Repositories.Router;
using BravaTia.Shared;
using BravaTia.Shared.Public;

namespace BravaTia.Server.Logic.Router
{
    public class RouterRequestProcessor
    {
        /// <summary>
        /// Created at type initialisation and returned by GetInstance, which builds another
        /// instance only if this field is null.
        /// </summary>
        private static RouterRequestProcessor _instance = new RouterRequestProcessor();
        private static log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(RouterRequestProcessor));

        public static RouterRequestProcessor GetInstance()
        {
            if (_instance == null)
            {
                _instance = new RouterRequestProcessor();
            }

            return _instance;
        }

        /// <summary>
        /// A null RouterId in the response marks a rejected handshake, either an unknown router or
        /// an exception. A router that is found always gets its config and a full routing map,
        /// whatever its last-sent time, unless the map cannot be built, in which case the map is null.
        /// </summary>
        internal RouterHandshakeResponse RouterHandshake(RouterHandshakeMessage handshakeMessage)
        {
            RouterHandshakeResponse response = new RouterHandshakeResponse();

            try
            {
                RouterIdentity routerIdentity = new RouterIdentity();
                RouterConfig routerConfig = new RouterConfig();
                RoutingMap routingMap = new RoutingMap();

                using (ISession session = SessionProducer.Instance.OpenSession(handshakeMessage.CustomerName))
                using (ITransaction trans = session.BeginTransaction())
                {
                    RouterRepository routerRepository = new RouterRepository(handshakeMessage.CustomerName);

                    // Looks up the active router matching the reported details. The ID and group
                    // ID of the router found are what the identity returns.
                    DAL.Domain.Router.Router router = routerRepository.GetActiveRouter(session, handshakeMessage.RouterDetails);
                    IList<DAL.Domain.Router.RouteInstruction> routeInstructions = new List<DAL.Domain.Router.RouteInstruction>();

                    if (router != null)
                    {
                        _logger.InfoFormat("Handshake found active router with details: Hostname:{0}, IP:{1}, Version:{2}",
                            handshakeMessage.RouterDetails.Hostname,
                            handshakeMessage.RouterDetails.IP,
                            handshakeMessage.RouterDetails.Version);

                        routerIdentity.Init(router.ID, router.ParentGroup.ID);
                        routerConfig.Init(router.Enabled, router.ActivityLogInterval, router.KeepAliveInterval, router.StatisticsInterval);
                        // BuildRoutingMap returns null on failure. The handshake then still
                        // succeeds and returns the config with a null map.
                        routingMap = BuildRoutingMap(router);

                        DAL.Domain.Router.RouterStatus routerStatus = router.GetStatus(session);

                        if (routerStatus == null) // should not happen, but still create a new status.
                        {
                            routerStatus = new DAL.Domain.Router.RouterStatus(router);
                            // A newly created status is saved in this session so that the Update
                            // below and the commit persist it.
                            session.Save(routerStatus);
                        }

                        // Stamped on every handshake that sends a map so that later keep-alives
                        // compare against this time and do not send the same map again.
                        routerStatus.RouteInstructionsLastSentUtc = routingMap != null ? DateTime.UtcNow : (DateTime?)null;
                        // Runs after the stamp is set, so the status update and the new
                        // RouteInstructionsLastSentUtc are committed together.
                        routerStatus.Update(session, handshakeMessage, router);

                        // Commit happens only for a found router. For an unknown router the
                        // transaction is disposed without a commit.
                        trans.Commit();
                    }
                    else
                    {
                        string alertMessage = string.Format("Handshake could not find an active router with details: Hostname:{0}, IP:{1}, Version:{2}",
                            handshakeMessage.RouterDetails.Hostname, handshakeMessage.RouterDetails.IP, handshakeMessage.RouterDetails.Version);

                        _logger.Error(alertMessage);

                        // The alert's router label is the ToString output of the reported details.
                        RouterAlertHelper.AddRouterConsoleAlert(handshakeMessage.CustomerName, handshakeMessage.RouterDetails.ToString(), "Unknown router", alertMessage);

                        routerIdentity = null;
                        routerConfig = null;
                        routingMap = null;
                    }
                }

                response.RouterId = routerIdentity;
                response.RouterConfig = routerConfig;
                response.RoutingMap = routingMap;
            }
            catch (Exception exc)
            {
                string alertMessage = string.Format("Failed to handle router handshake for router:{0}", handshakeMessage.RouterDetails.Hostname);

                _logger.Error(alertMessage, exc);
                RouterAlertHelper.AddRouterConsoleAlert(handshakeMessage.CustomerName, handshakeMessage.RouterDetails.Hostname, "Handshake", alertMessage);

                // Only RouterId is cleared here. RouterConfig and RoutingMap stay as the new
                // response set them, because the assignments above are skipped when an exception
                // occurs before them.
                response.RouterId = null;
            }

            return response;
        }

        /// <summary>
        /// For a known router, config is returned on every call but a routing map only when needed.
        /// For an unknown router both are null, and on an exception the response is returned as
        /// newly constructed.
        /// </summary>
        internal RouterKeepAliveResponse RouterKeepAlive(RouterKeepAliveMessage keepAliveMessage)
        {
            RouterKeepAliveResponse response = new RouterKeepAliveResponse();

            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(keepAliveMessage.CustomerName))
                using (ITransaction trans = session.BeginTransaction())
                {
                    RouterRepository routerRepository = new RouterRepository(keepAliveMessage.CustomerName);
                    // Looked up by the RouterId the message carries.
                    DAL.Domain.Router.Router router = routerRepository.GetRouter(session, keepAliveMessage.RouterId);

                    RouterConfig routerConfig = new RouterConfig();
                    RoutingMap routingMap = new RoutingMap();

                    if (router != null)
                    {
                        DAL.Domain.Router.RouterStatus routerStatus = router.GetStatus(session);

                        if (routerStatus == null) // should not happen, but still create a new status.
                        {
                            // The new status is passed to Update below without a separate Save
                            // here.
                            routerStatus = new DAL.Domain.Router.RouterStatus(router);
                        }

                        routerConfig.Init(router.Enabled, router.ActivityLogInterval, router.KeepAliveInterval, router.StatisticsInterval);

                        //send routing map only in case router is enabled but no HB was given or if HB older than configuration update
                        if ((router.Enabled == '1' && !routerStatus.RouteInstructionsLastSentUtc.HasValue) ||
                            routerStatus.RouteInstructionsLastSentUtc < router.ParentGroup.LastConfigurationUpdatedUTC)
                        {
                            // Example: map last sent at T and group configuration updated at T+5
                            // minutes gives T < T+5, so the map is rebuilt. A lifted DateTime?
                            // comparison is false when either side is null. So a disabled router
                            // with no stamp gets no map, while an enabled router with no stamp
                            // gets one through the first test.
                            routingMap = BuildRoutingMap(router);
                            // Stamped only when the build succeeds, so a failed build is tried
                            // again on the next keep-alive.
                            if (routingMap != null)
                                routerStatus.RouteInstructionsLastSentUtc = DateTime.UtcNow;
                        }
                        else
                        {
                            // A null RoutingMap in the response means no map is sent with this
                            // keep-alive.
                            routingMap = null;
                        }

                        routerStatus.Update(session, keepAliveMessage, router);

                        trans.Commit();
                    }
                    else
                    {
                        _logger.ErrorFormat("RouterKeepAlive could not find router id:{0}", keepAliveMessage.RouterId);

                        routerConfig = null;
                        routingMap = null;
                    }

                    // Set inside the using block, so an exception before this point leaves the
                    // response fields as constructed.
                    response.RouterConfig = routerConfig;
                    response.RoutingMap = routingMap;
                }
            }
            catch (Exception exc)
            {
                string alertMessage = "Failed to handle router keep alive";
                _logger.Error(alertMessage, exc);

                RouterAlertHelper.AddRouterConsoleAlert(keepAliveMessage.CustomerName, keepAliveMessage.RouterId.RouterId.ToString(), "KeepAlive", alertMessage);
            }

            return response;
        }

        /// <summary>
        /// Errors are logged and not rethrown. On failure null is returned instead of a partial map.
        /// </summary>
        private RoutingMap BuildRoutingMap(DAL.Domain.Router.Router router)
        {
            _logger.InfoFormat("Building routing map for routerId:{0}, Hostname:{1}", router.ID, router.Hostname);

            // LastInstructionsConfigUpdatedUtc below is the group's configuration time, the same
            // value keep-alive compares its stamp against.
            RoutingMap routingMap = new RoutingMap();

            try
            {
                IList<DAL.Domain.Router.RouteInstruction> routeInstructions = new List<DAL.Domain.Router.RouteInstruction>();

                routingMap.LastInstructionsConfigUpdatedUtc = router.ParentGroup.LastConfigurationUpdatedUTC;
                // Instructions are taken from the router's group, so every router in the same
                // group gets the same instructions.
                routeInstructions = router.ParentGroup.Instructions;

                if (routeInstructions != null)
                {
                    // Only instructions that are both enabled and licensed are sent. TargetHosts
                    // is a semicolon-separated list of host:port entries; for example "a:80;b:443"
                    // gives two HostPort entries. A malformed entry throws, and null is then
                    // returned instead of a map.
                    routingMap.RouteInstructions.AddRange(routeInstructions.Where(ri => ri.IsEnabled == '1' && ri.IsLicensed == '1').Select(x => new Services.DataContracts.Router.RouteInstruction()
                    {
                        ClientIPEnd = x.ClientIPEnd,
                        ClientIPStart = x.ClientIPStart,
                        Deny = (x.IsDeny == '1'),
                        Enabled = x.IsEnabled == '1',
                        ListenerPort = x.ListenerPort,
                        ListenerPortProtocol = x.ListenerPortProtocol,
                        TargetHosts = x.TargetHosts.Split(';').Select(th =>
                                new HostPort() { Host = th.Split(':')[0], Port = Int32.Parse(th.Split(':')[1]) }
                              ).ToList(),

                        LimitPeriods = x.LimitPeriods.Select(lp =>
                            new Services.DataContracts.Router.LimitPeriod { StartTime = lp.StartTime, EndTime = lp.EndTime }).ToList()
                    }).ToList());
                }
                else
                {
                    _logger.InfoFormat("No routing instructions for routerId:{0}, Hostname:{1}", router.ID, router.Hostname);
                }
            }
            catch (Exception exc)
            {
                string alertMessage = string.Format("Failed to build routing map for router@group:{0}@{1}", router.ID, router.ParentGroup.ID);
                _logger.Error(alertMessage, exc);
                // A null result makes the handshake return no map and makes keep-alive skip its
                // stamp.
                routingMap = null;
            }

            return routingMap;
        }

        /// <summary>
        /// Records the result the router reports for applying a routing map, on the active router
        /// with the message's ID. An unknown router is only logged.
        /// </summary>
        internal void RouterRoutingMapStatus(RoutingMapStatusMessage routingMapStatusMessage)
        {
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(routingMapStatusMessage.CustomerName))
                using (ITransaction trans = session.BeginTransaction())
                {
                    RouterRepository routerRepository = new RouterRepository(routingMapStatusMessage.CustomerName);
                    DAL.Domain.Router.Router router = routerRepository.GetActiveRouter(session, routingMapStatusMessage.RouterId);

                    if (router != null)
                    {
                        router.UpdateApplyRoutingMap(session, routingMapStatusMessage);

                        try
                        {
                            // A commit failure is rolled back and logged here, so it does not
                            // reach the outer catch.
                            trans.Commit();
                        }
                        catch (Exception exc)
                        {
                            _logger.Error(string.Format("Failed on commit router routing map status. routerId:{0}, IsAppliedSucceded:{1}", routingMapStatusMessage.RouterId, routingMapStatusMessage.IsAppliedSucceeded), exc);
                            trans.Rollback();
                        }
                    }
                    else
                    {
                        _logger.ErrorFormat("There is active router. routerId:{0}", routingMapStatusMessage.RouterId);
                    }

                }
            }
            catch (Exception exc)
            {
                _logger.Error(string.Format("Failed on update router routing map status. routeeId:{0}, IsAppliedSucceded:{1}", routingMapStatusMessage.RouterId, routingMapStatusMessage.IsAppliedSucceeded), exc);
            }
        }

        internal void ProcessRouterActivityLog(RouterActivityLogMessage activityLogMessage)
        {
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(activityLogMessage.CustomerName))
                using (ITransaction trans = session.BeginTransaction())
                {
                    RouterRepository routerRepository = new RouterRepository(activityLogMessage.CustomerName);
                    DAL.Domain.Router.Router router = routerRepository.GetActiveRouter(session, activityLogMessage.RouterId);

                    if (router != null)
                    {
                        int added = 0;

                        // A failure to store the logs is logged and leaves added at 0. The user
                        // and computer updates and the status stamp still run and are committed in
                        // the same transaction.
                        try
                        {
                            RouterActivityLogRepository routerActivityLogRepository = new RouterActivityLogRepository(activityLogMessage.CustomerName);
                            added = routerActivityLogRepository.AddActivityLogs(session, activityLogMessage, router);
                        }
                        catch (Exception exc)
                        {
                            _logger.Error(string.Format("Failed to add log activities to routerId:{0}", activityLogMessage.RouterId), exc);
                        }

                        UpdateComputersByRouterUserDetails(session, activityLogMessage);

                        _logger.InfoFormat("Added {0} LogActivities to routerId:{1}", added, activityLogMessage.RouterId);

                        DAL.Domain.Router.RouterStatus routerStatus = router.GetStatus(session);

                        if (routerStatus != null)
                        {
                            // LastActivityUtc is stamped only when a status exists; no status is
                            // created here.
                            routerStatus.LastActivityUtc = DateTime.UtcNow;
                            session.Update(routerStatus);
                        }

                        try
                        {
                            trans.Commit();
                        }
                        catch (Exception exc)
                        {
                            _logger.Error("Failed to commit activity logs ", exc);
                            trans.Rollback();
                        }
                    }
                    else
                    {
                        _logger.DebugFormat("Not adding log activities since no active router for router id:{0}! ", activityLogMessage.RouterId.RouterId);
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error(string.Format("Failed to handle router activity logs. routerId:{0}", activityLogMessage.RouterId.RouterId), exc);
            }
        }

        /// <summary>
        /// Stores statistics without looking up the router, and the repository is given the session
        /// rather than a customer name. Exceptions from opening the session or from AddStatistics
        /// are not caught here and reach the caller. Only a commit failure is rolled back and
        /// logged.
        /// </summary>
        internal void RouterReportStatistics(RouterStatisticsMessage statisticsMessage)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(statisticsMessage.CustomerName))
            using (ITransaction trans = session.BeginTransaction())
            {
                RouterStatisticsRepository routerStatisticsRepository = new RouterStatisticsRepository();
                int added = routerStatisticsRepository.AddStatistics(session, statisticsMessage);

                _logger.InfoFormat("Added {0} Statistics to routerId:{1}", added, statisticsMessage.RouterId);

                try
                {
                    trans.Commit();
                }
                catch (Exception exc)
                {
                    _logger.Error(string.Format("Failed to commit router statitstics "), exc);
                    trans.Rollback();
                }
            }
        }

        /// <summary>
        /// Skips every log type except UserDetails. For each UserDetails log it creates the user,
        /// with Router as creation source, if the user name is unknown. It then creates the
        /// computer named by the log's workstation with the log's IP, or updates an existing
        /// computer's IP. All writes go through the caller's session and are committed with the
        /// activity logs.
        /// </summary>
        private void UpdateComputersByRouterUserDetails(ISession session, RouterActivityLogMessage activityLogMessage)
        {
            if (activityLogMessage.ActivityLogs != null)
            {
                UserRepository userRepository = new UserRepository(activityLogMessage.CustomerName);
                foreach (var log in activityLogMessage.ActivityLogs)
                {
                    if (log.LogType == Shared.Public.Enums.RouterActivityLogType.UserDetails)
                    {
                        _logger.DebugFormat("Trying to update jalderen_computer by UserDetails activity log:{0}", log);

                        if (userRepository.GetByUserName(log.UserName, session, _logger) == null)
                        {
                            var user = new User(log.UserName, EntityCreationSource.Router);
                            user.Add(session);
                        }


                        ComputerRepository computerRepo = new ComputerRepository(activityLogMessage.CustomerName);
                        var computer = computerRepo.GetByComputerName(session, log.WorkStation);

                        if (computer == null)
                        {
                            computer = new Computer { Hostname = log.WorkStation, IP = log.UserIP };
                            computerRepo.Add(computer, session);
                        }
                        else if (CustomerMapper.Map[activityLogMessage.CustomerName].ActiveAgentUserService.Get(log.UserName, log.WorkStation).LastHeartbit < log.TimeStamp)
                        {
                            // Reached only when the log's timestamp is later than the last
                            // heartbeat the active agent service holds for that user and
                            // workstation. Example: heartbeat at T and log at T+30 seconds means
                            // the router-reported IP replaces the stored one; an older log leaves
                            // the IP unchanged.
                            computer.IP = log.UserIP;
                            computerRepo.Update(computer, session);
                        }
                    }
                }
            }
        }
    }
}
