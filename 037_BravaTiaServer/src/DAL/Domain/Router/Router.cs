/*
 * Holds the router domain model and the logic that turns stored keep-alive and port statistics
 * into a status for display. Router loads its RouterStatus through an NHibernate session and marks
 * it Disconnected when the last keep-alive is older than five keep-alive intervals.
 * GetStatusForDisplay goes further and shows an Active router as ActiveWithErrors when a
 * configured port is Stopped. Port status comes from the distinct listener port and protocol pairs
 * in the group's route instructions, each matched to the router's stored RouterPortStatistics; a
 * missing or stale report counts as Stopped. RouterStatus updates itself from keep-alive,
 * routing-map and handshake messages.
 */
using System;
using System.Runtime.Serialization.Json;
using BravaTia.Shared.Public;
using System.Data.SqlTypes;
using System.Collections.Generic;
using System.Linq;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Transform;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Shared.Public.Enums;
using RouterStatusEnum = BravaTia.Shared.Public.Enums.RouterStatus;

namespace BravaTia.Server.DAL.Domain.Router
{
    /// <summary>
    /// One time window, serialized as JSON inside RouteInstruction.TimePattern. Start and end stay
    /// raw strings and are not parsed here.
    /// </summary>
    [Serializable]
    public class LimitPeriod
    {
        public string StartTime;
        public string EndTime;
    }
    
    #region Router
    public class Router
    {
        private static ILog _logger = LogManager.GetLogger(typeof(Router));

        /// <summary>
        /// A new router starts with an empty description and its own RouterStatus, which points
        /// back at this router.
        /// </summary>
        public Router()
        {
            Description = "";
            RouterStatus = new RouterStatus(this);
        }

        #region Members

        public virtual int ID { get; set; }
        public virtual RouterGroup ParentGroup { get; set; }
        [StringLength(100)]
        public virtual string Hostname { get; set; }
        [StringLength(50)]
        public virtual string IP { get; set; }
        [StringLength(250)]
        public virtual string Description { get; set; }
        public virtual char Enabled { get; set; }
        public virtual DateTime ConfiguredDate { get; set; }
        [StringLength(50)]
        public virtual string RouterVersion { get; set; }
        public virtual int ActivityLogInterval { get; set; }
        public virtual int KeepAliveInterval { get; set; }
        public virtual int StatisticsInterval { get; set; }
        public virtual RouterStatus RouterStatus { get; set; }
        public virtual IList<RouterPortStatistics> PortStatistics { get; set; }
        public virtual IList<ActivityLog> ActivityLogs { get; set; }

        #endregion
        
        /// <summary>
        /// Loads the router's status and, when no keep-alive arrived within five keep-alive
        /// intervals, sets Status to Disconnected on the loaded object. Example: a
        /// KeepAliveInterval of 30 gives a 150-second cutoff, so a keep-alive 200 seconds ago
        /// counts as disconnected.
        /// </summary>
        public virtual RouterStatus GetStatus(ISession session)
        {
            // SingleOrDefault returns null when the router has no status row and throws when there
            // is more than one.
            var currentStatus = session.QueryOver<RouterStatus>().Where(rs => rs.ParentRouter == this).SingleOrDefault();
            if (currentStatus != null)
            {
                var timePointForDisconnection = DateTime.UtcNow.AddSeconds(-(5 * KeepAliveInterval));
                // A status with a null LastKeepAliveUtc keeps the Status it already has.
                if (currentStatus.LastKeepAliveUtc != null && timePointForDisconnection > currentStatus.LastKeepAliveUtc)
                {
                    currentStatus.Status = RouterStatusEnum.Disconnected;
                }
            }
            return currentStatus;
        }

        /// <summary>
        /// Returns one statistics entry for each distinct listener port and protocol configured in
        /// the router's group. Ports that never reported still appear. The two aliases only name
        /// the projected columns so that AliasToBean can fill ListenPortAndProtocol.
        /// </summary>
        public virtual IList<RouterPortStatistics> GetPortsStatistics(ISession session)
        {
            RouteInstruction routeInstructionAlias = null;
            ListenPortAndProtocol listenPortAndProtocolAlias = null;
            return session
                .QueryOver<RouteInstruction>(() => routeInstructionAlias)
                .Where(g => g.ParentGroup == ParentGroup)
                .Select(
                    Projections.Distinct(
                        Projections.ProjectionList()
                            .Add(Projections.Property(() => routeInstructionAlias.ListenerPort).WithAlias(() => listenPortAndProtocolAlias.portStr))
                            .Add(Projections.Property(() => routeInstructionAlias.ListenerPortProtocol).WithAlias(() => listenPortAndProtocolAlias.portProtocol))
                    )
                )
                .TransformUsing(Transformers.AliasToBean<ListenPortAndProtocol>())
                .List<ListenPortAndProtocol>()
                .Select(p => BuildStatistics(session, p))
                .ToList();
        }

        /// <summary>
        /// Finds the router's stored report for a configured port by port number and protocol. With
        /// no match it returns a Stopped placeholder; with a match it returns a copy aged by
        /// BuildStatisticsForDisplay.
        /// </summary>
        private RouterPortStatistics BuildStatistics(ISession session, ListenPortAndProtocol listenPortAndProtocol)
        {
            var retStatistic = new RouterPortStatistics();
            // SingleOrDefault throws if two stored rows have the same port and protocol.
            var portStatistics = PortStatistics.Where(ps => ps.ReportingPort == listenPortAndProtocol.port && (int)ps.ReportingPortProtocol == listenPortAndProtocol.portProtocol).SingleOrDefault();
            if (portStatistics == null)
            {
                retStatistic.InitUnknown(this, listenPortAndProtocol.port, listenPortAndProtocol.portProtocol);
            }
            else
            {
                retStatistic = portStatistics.BuildStatisticsForDisplay(StatisticsInterval);
            }
            return retStatistic;
        }

        /// <summary>
        /// Records that the router applied its routing map. An existing status gets only
        /// RouteInstructionsLastAppliedUtc from the message and is updated. A missing status is
        /// created through RouterStatus.Update, which sets the applied time from the server clock
        /// instead and marks the router Active. Exceptions are logged and not rethrown, so callers
        /// get no failure signal.
        /// </summary>
        public virtual void UpdateApplyRoutingMap(ISession session, RoutingMapStatusMessage routingMapStatusMessage)
        {
            try
            {
                var currentStatus = GetStatus(session);
                if (currentStatus != null)
                {
                    currentStatus.RouteInstructionsLastAppliedUtc = routingMapStatusMessage.DateAppliedUtc;
                    session.Update(currentStatus);
                }
                else
                {
                    _logger.InfoFormat("Could not find router status for router:{0}. adding new status", routingMapStatusMessage.RouterId);
                    currentStatus = new RouterStatus(this);
                    currentStatus.Update(session, routingMapStatusMessage, this);
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Failed to update router apply routing map for routerIdentity:{0}", routingMapStatusMessage.RouterId), e);
            }
        }

        /// <summary>
        /// Builds on GetStatus: an Active router is shown as ActiveWithErrors when at least one
        /// configured port is Stopped. That includes ports that never reported and ports whose last
        /// report is older than five statistics intervals.
        /// </summary>
        public virtual RouterStatus GetStatusForDisplay(ISession session)
        {
            var currentStatus = GetStatus(session);
            if (currentStatus != null && currentStatus.Status == RouterStatusEnum.Active)
            {
                if (GetPortsStatistics(session).Where(ps => ps.PortStatus == RouterListenerPortStatus.Stopped).Count() > 0)
                {
                    currentStatus.Status = RouterStatusEnum.ActiveWithErrors;
                }
            }
            return currentStatus;
        }

        public class MaxStatisticsPerPort : ListenPortAndProtocol
        {
            public DateTime time;
        }

        /// <summary>
        /// Target of the AliasToBean projection. The query fills portStr and portProtocol, and
        /// setting portStr also parses it into port.
        /// </summary>
        public class ListenPortAndProtocol
        {
            public int port;
            private string _portStr;
            public string portStr
            {
                get { return _portStr; }
                set
                {
                    _portStr = value;
                    // int.Parse throws on a null or non-numeric listener port, and that aborts the
                    // whole GetPortsStatistics call.
                    port = int.Parse(value);
                }
            }

            public int portProtocol;
        }
    }
    #endregion

    /// <summary>
    /// A per-port report from a router. The same type is also used for the derived copies built for
    /// display.
    /// </summary>
    public class RouterPortStatistics
    {
        #region Members

        public virtual int ID { get; set; }
        public virtual Router ParentRouter { get; set; }
        public virtual int ReportingPort { get; set; }
        public virtual RouterListenerPortProtocol ReportingPortProtocol { get; set; }
        public virtual DateTime TimestampUtc { get; set; }
        public virtual int RoutingInInterval { get; set; }
        public virtual int DenialsInInterval { get; set; }
        public virtual RouterListenerPortStatus PortStatus { get; set; }
        [StringLength(400)]
        public virtual string ErrorMsg { get; set; }

        #endregion

        /// <summary>
        /// Copies a received statistics contract into this row and ties it to the reporting router.
        /// ID is not set.
        /// </summary>
        public virtual void Init(BravaTia.Server.Services.DataContracts.Router.RouterPortStatistics statistic, Router parentRouter)
        {
            ReportingPort = statistic.PortReported;
            ReportingPortProtocol = statistic.PortProtocolReported;
            RoutingInInterval = statistic.RouteInInterval;
            DenialsInInterval = statistic.DenialsInInterval;
            PortStatus = statistic.PortStatus;
            ErrorMsg = statistic.ErrorMsg;
            ParentRouter = parentRouter;
            TimestampUtc = statistic.TimestampUTC;
        }

        /// <summary>
        /// Returns a new object instead of changing this row, so the stored values stay as
        /// reported. Example: with a 60-second interval, a report older than 300 seconds shows as
        /// Stopped with the message "Reported too long ago", and newer reports keep their own
        /// status and message.
        /// </summary>
        public virtual RouterPortStatistics BuildStatisticsForDisplay(int routerStatisticsInterval)
        {
            var retStatistic = new RouterPortStatistics();
            // InitUnknown fills parent, port and protocol. The lines below then replace its
            // placeholder timestamp, status and message.
            retStatistic.InitUnknown(ParentRouter, ReportingPort, ReportingPortProtocol);
            retStatistic.ID = this.ID;
            retStatistic.RoutingInInterval = this.RoutingInInterval;
            retStatistic.TimestampUtc = this.TimestampUtc;
            retStatistic.DenialsInInterval = this.DenialsInInterval;
            bool tooLate = this.TimestampUtc < DateTime.UtcNow.AddSeconds(-routerStatisticsInterval * 5);
            retStatistic.PortStatus = tooLate ? RouterListenerPortStatus.Stopped : PortStatus;
            retStatistic.ErrorMsg = tooLate ? "Reported too long ago" : ErrorMsg;
            return retStatistic;
        }

        /// <summary>
        /// Builds a placeholder for a port with no stored report. It is marked Stopped with an
        /// explanatory message, and its timestamp is the smallest SQL Server datetime, because
        /// DateTime.MinValue lies outside that type's range.
        /// </summary>
        public virtual void InitUnknown(Router parentRouter, int routerListenerPort, RouterListenerPortProtocol routerListenerPortProtocol)
        {
            ParentRouter = parentRouter;
            PortStatus = RouterListenerPortStatus.Stopped;
            ReportingPort = routerListenerPort;
            ReportingPortProtocol = routerListenerPortProtocol;
            ErrorMsg = "This port did not report statistics yet";
            TimestampUtc = SqlDateTime.MinValue.Value;
        }

        /// <summary>
        /// Converts the integer protocol from the projection into the enum by name. Enum.GetName
        /// returns null for a value the enum does not define, and Enum.Parse then throws.
        /// </summary>
        public virtual void InitUnknown(Router parentRouter, int routerListenerPort, int routerListenerPortProtocol)
        {
            var routerListenerPortProtocolEnum =
                (RouterListenerPortProtocol) Enum.Parse(typeof(RouterListenerPortProtocol),
                    Enum.GetName(typeof(RouterListenerPortProtocol), routerListenerPortProtocol));
            InitUnknown(parentRouter, routerListenerPort, routerListenerPortProtocolEnum);
        }
    }

    /// <summary>
    /// The status of one router, changed by the messages that router sends. The nullable timestamps
    /// stay null until a message sets them.
    /// </summary>
    public class RouterStatus
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(RouterStatus));

        #region Members


        public virtual int ID { get; set; }
        public virtual Router ParentRouter { get; set; }
        public virtual RouterStatusEnum Status { get; set; }
        public virtual DateTime? LocalTimeUtc { get; set; }
        public virtual DateTime? LastRestartedUtc { get; set; }
        public virtual DateTime? LastKeepAliveUtc { get; set; }
        public virtual DateTime? LastActivityUtc { get; set; }
        public virtual DateTime? RouteInstructionsLastSentUtc { get; set; }
        public virtual DateTime? RouteInstructionsLastAppliedUtc { get; set; }

        #endregion

        public RouterStatus(Router parentRouter)
        {
            ParentRouter = parentRouter;
        }

        /// <summary>
        /// Takes the keep-alive time from the server clock but LocalTimeUtc from the router's own
        /// timestamp. A router configured as disabled ('0') is stored as Disabled whatever it
        /// reports, with a warning when it reports Active. The row is then saved or updated in the
        /// given session.
        /// </summary>
        public virtual void Update(ISession session, RouterKeepAliveMessage keepAliveMessage, Router updatedRouter)
        {
            LastKeepAliveUtc = DateTime.UtcNow;
            LastRestartedUtc = keepAliveMessage.LastRestarted;
            LocalTimeUtc = keepAliveMessage.TimestampUtc;
            Status = keepAliveMessage.Status;
            if (updatedRouter.Enabled == '0') //Keep alive is our last chance to fix the status before displaying it
            {
                if (keepAliveMessage.Status == RouterStatusEnum.Active && updatedRouter.Enabled == '0')
                {
                    _logger.WarnFormat("The router is configured \"''Disabled''\" but it might not be aware of that, since it reported \"Active\" ");
                }
                Status = RouterStatusEnum.Disabled;
            }
            session.SaveOrUpdate(this);
        }

        /// <summary>
        /// Treats a routing-map report as a sign of life: it sets the keep-alive and applied times
        /// from the server clock, forces Active and saves.
        /// </summary>
        public virtual void Update(ISession session, RoutingMapStatusMessage routingMapStatusMessage, Router router)
        {
            LastKeepAliveUtc = DateTime.UtcNow;
            LocalTimeUtc = routingMapStatusMessage.TimestampUtc;
            RouteInstructionsLastAppliedUtc = DateTime.UtcNow;
            Status = RouterStatusEnum.Active;
            session.SaveOrUpdate(this);
        }

        /// <summary>
        /// Marks the router alive and Active but does not call SaveOrUpdate. Whether the change is
        /// stored depends on the caller or on the session already tracking this object.
        /// </summary>
        public virtual void Update(ISession session, RouterHandshakeMessage handshakeMessage, Router router)
        {
            LastKeepAliveUtc = DateTime.UtcNow;
            Status = RouterStatusEnum.Active;
        }

        public RouterStatus()
        {
            
        }

    }
}
