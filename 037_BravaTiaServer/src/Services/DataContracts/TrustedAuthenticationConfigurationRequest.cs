/*
 * Request and response that both carry a TrustedAuthenticationConfiguration: the request sends one
 * in and the response returns one.
 */
using BravaTia.Server.VO;
using System.ServiceModel;

namespace BravaTia.Server.Services.DataContracts
{
    public class TrustedAuthenticationConfigurationRequest : BaseRequest
    {
        public TrustedAuthenticationConfiguration Config { get; set; }
    }

    public class TrustedAuthenticationConfigurationResponse : BaseResponse
    {
        public TrustedAuthenticationConfiguration Config { get; set; }
    }
}
