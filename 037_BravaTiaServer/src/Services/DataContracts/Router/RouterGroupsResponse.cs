using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts.Router
{
    /// <summary>
    /// The router groups asked for.
    /// </summary>
    public class RouterGroupsResponse : BaseResponse
    {
        public List<RouterGroup> RouterGroups { get; set; }
    }
}
