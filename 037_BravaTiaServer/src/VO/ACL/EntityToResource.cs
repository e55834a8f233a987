namespace BravaTia.Server.VO.ACL
{
    using BravaTia.Server.Enums;

    /// <summary>
    /// Links an entity, by ID and type, to a resource with a permission; IsAllowed holds an
    /// ACLPermissionType rather than a bool.
    /// </summary>
    public class EntityToResource
    {
        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        /// <value>
        /// The ID.
        /// </value>
        public int ID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        public int Type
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
