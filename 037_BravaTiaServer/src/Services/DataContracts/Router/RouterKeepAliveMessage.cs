/*
 * Periodic router message that adds its current status and last restart time to the common header.
 */
using BravaTia.Server.Utils;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;
using System;

namespace BravaTia.Server.Services.DataContracts.Router
{
    public class RouterKeepAliveMessage : BaseRouterMessage
    {
        public RouterStatus Status { get; set; }
        public DateTime LastRestarted { get; set; }
    }
}
