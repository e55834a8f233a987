/*
 * Common header for router messages: UTC send time, online flag, router identity and customer
 * name.
 */
using System;

namespace BravaTia.Server.Services.DataContracts.Router
{
    public class BaseRouterMessage
    {
        public DateTime TimestampUtc { get; set; }
        public bool IsOnline { get; set; }
        public RouterIdentity RouterId { get; set; }
        public string CustomerName { get; set; }
    }
}
