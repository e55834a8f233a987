namespace BravaTia.Server.VO.ACL
{
    using BravaTia.Server.Enums;

    /// <summary>
    /// Links a resource to an entity ID with an ACLPermissionType permission; despite its name,
    /// IsAllowed is not a bool.
    /// </summary>
    public class ResourceToEntity
    {
        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        public int ID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is allowed.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is allowed; otherwise, <c>false</c>.
        /// </value>
        public ACLPermissionType IsAllowed
        {
            get;
            set;
        }
    }
}
