using BravaTia.Server.Services.DataContracts;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The GetUserDetails(2) request (UI and admin API): the user by ID (-1 when not given) or by
    /// user name.
    /// </summary>
    [DataContract]
    public class UserDetailsRequest : BaseRequest
    {
        [DataMember]
        public int UserID { get; set; } = -1;

        [DataMember]
        public string Username { get; set; }
    }
}
