using System;

namespace BravaTia.Server.Services.DataContracts.Router
{
    /// <summary>
    /// A router's report on applying the routing map it was sent: whether it succeeded, when, and
    /// why not.
    /// </summary>
    public class RoutingMapStatusMessage : BaseRouterMessage
    {
        public bool IsAppliedSucceeded { get; set; }
        public DateTime DateAppliedUtc { get; set; }
        public string ErrorMessage { get; set; }
    }
}
