namespace BravaTia.Server.VO.ACL
{
    using BravaTia.Server.Enums;

    /// <summary>
    /// Names a resource and the permission to set on it in an update.
    /// </summary>
    public class ResourceForUpdate
    {
        /// <summary>
        /// Gets or sets the resource ID.
        /// </summary>
        /// <value>
        /// The resource ID.
        /// </value>
        public int ResourceID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type of the permission.
        /// </summary>
        /// <value>
        /// The type of the permission.
        /// </value>
        public ACLPermissionType PermissionType
        {
            get;
            set;
        }
    }
}
