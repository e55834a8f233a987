/*
 * RequestBaseInfo is the per-request context carried in BaseRequest.BaseInfo: session refresh
 * data, paging, the caller's local settings, an export flag and a customer ID, in a fixed
 * serialization order. The file also holds an SMS test request that adds a recipient phone, and
 * the login request with credentials and authentication mode flags.
 */
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
    using System.ServiceModel;
    using Server.VO;  

    [DataContract]
    public class RequestBaseInfo
    {
        [DataMember(Order = 0)]
        public SessionRefresh SessionData { get; set; }

        [DataMember(Order = 1)]
        public PagingData PagingData { get; set; }

        [DataMember(Order = 2)]
        public UserLocalSettings UserLocalSettings { get; set; }

        [DataMember(Order = 3)]
        public bool IsExport { get; set; }

        [DataMember(Order = 4)]
        public string CustomerId { get; set; }
    }

    public class TestSmsSettingsRequest : SMSSettingsRequest
    {
        public string RecepientPhone { get; set; }
    }


    [DataContract]
    public class UserAuthenticationRequest : BaseRequest
    {
        /// <summary>
        /// Orders 0 to 5 restart inside this derived contract, and the data contract serializer
        /// writes the BaseRequest members before these ones.
        /// </summary>
        [DataMember(Order = 0)]
        public string UserName { get; set; }

        [DataMember(Order = 1)]
        public string Password { get; set; }

        [DataMember(Order = 2)]
        public bool TrustedAuthentication { get; set; }

        [DataMember(Order = 3)]
        public bool TwoPhaseAuthentication { get; set; }

        [DataMember(Order = 4)]
        public bool WebAuthentication { get; set; }

        [DataMember(Order = 5)]
        public string AuthenticationID { get; set; }
    }
}
