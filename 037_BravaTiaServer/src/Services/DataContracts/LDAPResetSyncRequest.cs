/*
 * Request that names the LDAP sync to reset by its SyncId.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public class LDAPResetSyncRequest : BaseRequest
    {
        public int SyncId { get; set; }
    }
}
