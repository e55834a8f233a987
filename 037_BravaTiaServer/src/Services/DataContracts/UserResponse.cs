/*
 * Returns a Check string and an AuthenticationID for a user; both are serialized data members.
 */
using System.Runtime.Serialization;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
    [DataContract]
    public class UserResponse : BaseResponse
    {
        [DataMember]
        public string Check { get; set; } 

        [DataMember]
        public string AuthenticationID { get; set; }

    }
}
