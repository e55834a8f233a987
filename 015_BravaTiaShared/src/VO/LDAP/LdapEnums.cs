using System;

namespace BravaTia.Shared.VO.LDAP
{
    /// <summary>
    /// Which users a directory sync takes: every user, only those in chosen OUs, or only members of
    /// a security group.
    /// </summary>
    public enum LdapSyncUserMembership
    {
        AllUsers,
        UsersFromOUs,
        UsersFromSecurityGroup
    }

    public enum LdapObjectsTypeToSync
    {
        Users,
        Computers
    }

    /// <summary>
    /// Flags enum, so group kinds combine bitwise, for example OuGroup | SecurityGroup is 24. Value
    /// 1 is unused, and Default 0 means no flag is set, so HasFlag(Default) is always true.
    /// </summary>
    [Flags]
    public enum LdapSyncType
    {
        Default = 0,
        NoGroup = 2,
        FlatFixGroup = 4,
        OuGroup = 8,
        SecurityGroup = 16,
        DistributionGroup = 32,
        AttributeGroup = 64,
        CustomSchemaGroup = 128
    }
}
