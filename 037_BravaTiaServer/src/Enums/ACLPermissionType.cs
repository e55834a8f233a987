/*
 * Rule outcomes; NONE (9) means no rule was found at that level.
 */
namespace BravaTia.Server.Enums
{
    public enum ACLPermissionType
    {
        Deny = 0,
        Allow = 1,
        Disable = 2,
        NONE = 9
    }
}
