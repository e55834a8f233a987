/*
 * Server answer to a handshake: the identity given to the router, its routing map and its
 * configuration.
 */
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Server.Utils;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts.Router
{
    public class RouterHandshakeResponse
    {
        public RouterIdentity RouterId { get; set; }
        public RoutingMap RoutingMap { get; set; }
        public RouterConfig RouterConfig { get; set; }
    }
}
