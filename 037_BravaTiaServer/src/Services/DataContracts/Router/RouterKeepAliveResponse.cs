/*
 * Server reply to a keep-alive, with the current configuration and routing map.
 */
namespace BravaTia.Server.Services.DataContracts.Router
{
    public class RouterKeepAliveResponse
    {
        public RouterConfig RouterConfig { get; set; }
        public RoutingMap RoutingMap { get; set; }
    }
}
