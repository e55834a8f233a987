/*
 * Kinds of ACL entity; the integer value is what the permission query matches against ENTITY_TYPE.
 */
namespace BravaTia.Server.Enums
{
    public enum ACLEntityType
    {
        USER = 0,
        ROLE = 1,
        GROUP = 2,
        NONE = 100
    }
}
