using System;
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts.Router
{
    /// <summary>
    /// The route instructions a router is to apply, with the time its group's configuration was
    /// last changed, so the router can tell which version it holds.
    /// </summary>
    public class RoutingMap
    {
        public DateTime LastInstructionsConfigUpdatedUtc { get; set; }
        public List<RouteInstruction> RouteInstructions { get; set; } = new List<RouteInstruction>();
    }
}
