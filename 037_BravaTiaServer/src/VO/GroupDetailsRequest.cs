using System.Runtime.Serialization;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// Asks for the details of the group GroupID.
    /// </summary>
    [DataContract]
    public class GroupDetailsRequest : BaseRequest
    {
        [DataMember]
        public int GroupID { get; set; }
    }
}
