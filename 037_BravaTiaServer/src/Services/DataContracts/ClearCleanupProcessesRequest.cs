/*
 * Request that carries a list of process IDs in ProcessesIDs.
 */
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts
{
    public class ClearCleanupProcessesRequest : BaseRequest
    {
        public List<int> ProcessesIDs { get; set; }
    }
}
