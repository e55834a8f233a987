namespace BravaTia.Server.Enums
{
    /// <summary>
    /// PERMISSION_TYPE of an option-file permission row: 1 for the per-entity permissions
    /// (RESERVE, INCLUDE, MAX...), 2 for the per-feature ones (TIMEOUT, LINGER...), the value
    /// PermissionRepository.GetPerFeaturePermissions reads.
    /// </summary>
    public enum PrivilegeType
    {
        PrivilegeType_Permit = 1,
        PrivilegeType_PerFeature = 2
    }
}
