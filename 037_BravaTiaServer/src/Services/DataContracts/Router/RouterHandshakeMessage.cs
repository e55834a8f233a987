/*
 * First message from a router, giving its own details and the customer name.
 */
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Server.Utils;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts.Router
{
    public class RouterHandshakeMessage
    {
        public RouterDetails RouterDetails { get; set; }
        public string CustomerName { get; set; }
    }
}
