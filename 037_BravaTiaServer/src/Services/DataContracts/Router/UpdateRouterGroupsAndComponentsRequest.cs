using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.Router
{
    /// <summary>
    /// Router groups to add, update or delete (each by its UpdateAction), with their routers and
    /// route instructions, which carry their own UpdateAction.
    /// </summary>
    [DataContract]
    public class UpdateRouterGroupsAndComponentsRequest : BaseRequest
    {
        [DataMember]
        public List<RouterGroup> UpdatedGroups { get; set; }
    }
}
