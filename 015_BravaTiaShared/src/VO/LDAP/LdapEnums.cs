using System;

namespace BravaTia.Shared.VO.LDAP
{
    /// <summary>
    /// Which users a directory sync takes: every user, only those in chosen OUs, or only members of
    /// a security group.
    /// </summary>
    public enum LdapSyncUserMembership
    {
        // Other spellings set before the first member only so that ToString() (Mono) keeps writing the names below.
        AllLdapUsers = AllUsers,
        OnlyInGroup = UsersFromSecurityGroup,
        AllUsersInSubtree = AllUsers,
        GroupMemberOnly = UsersFromSecurityGroup,
        ActiveUsersOnly = UsersFromOUs,
        AllUsers = 0,
        UsersFromOUs,
        UsersFromSecurityGroup,
        NotInGroup,
        UsersAllMembership,
        UsersDirectMembership,

        // Other spellings (018, 037)
        All = AllUsers,
    }

    public enum LdapObjectsTypeToSync
    {
        Users,
        Computers,
        Organizational,
        UsersOnly = Users,
        HostsOnly = Computers
    }

    /// <summary>
    /// Flags enum, so group kinds combine bitwise, for example OuGroup | SecurityGroup is 24. Value
    /// 1 is unused, and Default 0 means no flag is set, so HasFlag(Default) is always true.
    /// </summary>
    [Flags]
    public enum LdapSyncType
    {
        // Other spellings (026, 018, 037) stand just before their member and all values ascend, so Mono keeps
        // the declared order and ToString() writes the member's own name.
        Default = 0,
        NoGroups = NoGroup,
        NoNesting = NoGroup,
        NoGroup = 2,
        Flat = FlatFixGroup,
        FlatFixGroup = 4,
        HierarchicalOU = OuGroup,
        AtOrganizationUnits = OuGroup,
        OrganizationalUnit = OuGroup,
        OuGroup = 8,
        HierarchicalSecurity = SecurityGroup,
        AtAdGroups = SecurityGroup,
        SecurityGroup = 16,
        AtBoth = OuGroup | SecurityGroup,
        HierarchicalDistribution = DistributionGroup,
        DistributionGroup = 32,
        UserAttribute = AttributeGroup,
        ByAttribute = AttributeGroup,
        AttributeGroup = 64,
        IncludeSchemaCustomObjects = CustomSchemaGroup,
        All = CustomSchemaGroup,
        CustomSchemaGroup = 128,
        AtDomainComponent = 256,
        SyncBravaTiaUsers = 512,
        User = 1024
    }
}
