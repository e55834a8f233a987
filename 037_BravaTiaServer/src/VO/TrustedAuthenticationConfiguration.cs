/*
 * Holds whether trusted authentication is enabled and supported, plus the list of trusted domains.
 */
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    public class TrustedAuthenticationConfiguration
    {
        public bool UseTrustedAuthentication { get; set; }
        public bool IsTrustedAuthenticationSupported { get; set; }
        public List<string> TrustedDomains { get; set; }
    }
}
