namespace BravaTia.Server.DAL.ACL.Mappings
{
    /// <summary>
    /// Firebird generators of the ACL tables (AUTO_INCREMENT/identity on the other engines).
    /// </summary>
    internal static class Triggers
    {
        public const string ACL_ROLES = "GEN_ACL_ROLES_ID";
        public const string ACL_RESOURCES = "GEN_ACL_RESOURCES_ID";
    }
}
