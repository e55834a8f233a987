/*
 * Router message carrying a batch of activity log entries on top of the common header fields.
 */
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts.Router
{
    public class RouterActivityLogMessage : BaseRouterMessage
    {
        public List<RouterActivityLog> ActivityLogs { get; set; }
    }
}
