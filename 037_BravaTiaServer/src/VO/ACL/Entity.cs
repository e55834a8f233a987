namespace BravaTia.Server.VO.ACL
{
    /// <summary>
    /// Pairs an entity ID with a numeric type code.
    /// </summary>
    public class Entity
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
        /// Gets or sets the type.
        /// </summary>
        public int Type
        {
            get;
            set;
        }
    }
}
