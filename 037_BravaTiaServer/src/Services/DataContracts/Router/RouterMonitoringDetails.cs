using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;
using NHibernate;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.Router
{
    /// <summary>
    /// Monitoring view of one router: its identity, its state as last reported (ActiveWithErrors
    /// when a port is stopped, Disconnected when keep-alives stopped), the times of its last
    /// reports in the requester's time zone, its ports' statistics, and the summary Status:
    /// Blocked for a router disabled in configuration, Pass for one that is Active or OK with all
    /// ports running, Fail otherwise.
    /// </summary>
    [DataContract]
    public class RouterMonitoringDetails
    {
        [DataMember]
        public int RouterID { get; set; }
        [DataMember]
        public RouterDetails Details { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public RouterStatus? RouterState { get; set; }
        [DataMember]
        public RouterStatus Status { get; set; }
        [DataMember]
        public SlimDateTime LocalTime { get; set; }
        [DataMember]
        public SlimDateTime LastRestarted { get; set; }
        [DataMember]
        public SlimDateTime LastKeepAlive { get; set; }
        [DataMember]
        public SlimDateTime LastActivity { get; set; }
        [DataMember]
        public SlimDateTime RouteInstructionsLastSent { get; set; }
        [DataMember]
        public SlimDateTime RouteInstructionsLastApplied { get; set; }
        [DataMember]
        public List<RouterPortStatistics> PortsStatistics { get; set; }

        public RouterMonitoringDetails()
        {
        }

        /// <summary>
        /// Reads the router's status and port statistics through the session, which must still
        /// be open.
        /// </summary>
        public RouterMonitoringDetails(DAL.Domain.Router.Router router, ISession session, RequestHeader requestHeader)
        {
            RouterID = router.ID;
            Description = router.Description;
            Enabled = router.Enabled == '1';
            Details = new RouterDetails
            {
                Hostname = router.Hostname,
                IP = router.IP,
                Version = router.RouterVersion
            };

            PortsStatistics = router.GetPortsStatistics(session).Select(ps => new RouterPortStatistics(ps)).ToList();

            var status = router.GetStatus(session);
            if (status != null)
            {
                var state = status.Status;
                if (state == RouterStatus.Active && PortsStatistics.Any(ps => ps.PortStatus == RouterListenerPortStatus.Stopped))
                {
                    state = RouterStatus.ActiveWithErrors;
                }
                RouterState = state;
                LocalTime = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(status.LocalTimeUtc, requestHeader);
                LastRestarted = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(status.LastRestartedUtc, requestHeader);
                LastKeepAlive = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(status.LastKeepAliveUtc, requestHeader);
                LastActivity = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(status.LastActivityUtc, requestHeader);
                RouteInstructionsLastSent = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(status.RouteInstructionsLastSentUtc, requestHeader);
                RouteInstructionsLastApplied = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(status.RouteInstructionsLastAppliedUtc, requestHeader);
            }

            Status = Summarize(Enabled, RouterState);
        }

        /// <summary>
        /// Blocked when disabled; Pass when Active or OK; Fail for any other or unknown state.
        /// </summary>
        public static RouterStatus Summarize(bool enabled, RouterStatus? state)
        {
            if (!enabled || state == RouterStatus.Disabled)
            {
                return RouterStatus.Blocked;
            }
            return state == RouterStatus.Active || state == RouterStatus.OK ? RouterStatus.Pass : RouterStatus.Fail;
        }
    }
}
