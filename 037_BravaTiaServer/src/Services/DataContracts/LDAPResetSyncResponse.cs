/*
 * Response that reports whether the LDAP sync reset request was added.
 */
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.Services.DataContracts
{
    public class LDAPResetSyncResponse : BaseResponse
    {
        public bool ResetRequestAdded { get; set; }
    }
}
