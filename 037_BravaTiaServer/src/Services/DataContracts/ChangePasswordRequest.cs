/*
 * Password change request with the user name, old and new passwords and an IsInitial flag. The
 * DataMember Order values fix the serialized member order from 0 to 3.
 */
using BravaTia.Server.Services.DataContracts;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
    [DataContract]
    public class ChangePasswordRequest: BaseRequest
    {
        [DataMember(Order = 0)]
        public string UserName { get; set; }
        [DataMember(Order = 1)]
        public string OldPassword { get; set; }
        [DataMember(Order = 2)]
        public string NewPassword { get; set; }
        [DataMember(Order = 3)]
        public bool IsInitial { get; set; }
    }
}
