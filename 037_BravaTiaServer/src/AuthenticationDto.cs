using System.Security.Principal;

namespace BravaTia.Server
{
    /// <summary>
    /// The caller's identity as the listener or WCF host saw it, and whether the client offers
    /// trusted (Windows) authentication.
    /// </summary>
    public class AuthenticationDto
    {
        public static readonly AuthenticationDto NullObject = new AuthenticationDto(null, false);

        public AuthenticationDto(IIdentity identity, bool isClientSupportTrustedAuthentication)
        {
            Identity = identity;
            IsClientSupportTrustedAuthentication = isClientSupportTrustedAuthentication;
        }

        public IIdentity Identity { get; }

        public bool IsClientSupportTrustedAuthentication { get; }

        public override string ToString()
        {
            return $"Identity: {Identity?.Name}, trusted authentication: {IsClientSupportTrustedAuthentication}";
        }
    }
}
