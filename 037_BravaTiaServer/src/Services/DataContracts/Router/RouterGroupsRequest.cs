using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.Router
{
    /// <summary>
    /// Asks for the router groups: all of them without their components, or the groups GroupIDs
    /// with their routers and route instructions.
    /// </summary>
    [DataContract]
    public class RouterGroupsRequest : BaseRequest
    {
        [DataMember]
        public bool IncludeGroupComponents { get; set; }

        [DataMember]
        public List<int> GroupIDs { get; set; }
    }
}
