/*
 * Attribute-name constants used in LDAP queries, plus PreviewProjection, a reduced attribute list
 * made of cn, ou, name and ObjectClass.
 */
namespace SeltaNo.Shared.Ldap
{
    public static class LdapAttributes
    {
        public const string ObjectClass = "ObjectClass";
        public const string Cn = "cn";
        public const string Ou = "ou";
        public const string Name = "name";
        public const string Sid = "objectSid";
        public const string MemberOf = "memberof";
        public const string EDirectoryGroupsAttributes = "groupMembership";
        public const string Dn = "distinguishedName";

        public static readonly string[] PreviewProjection = new[]{ Cn, Ou, Name, ObjectClass };
    }
}
