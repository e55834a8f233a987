namespace BravaTia.Server.VO
{

    /// <summary>
    /// Carries the name prefix filter for a user list query.
    /// </summary>
    public class UsersListRequest
    {
        /// <summary>
        /// Gets or sets the prefix.
        /// </summary>
        /// <value>
        /// The prefix.
        /// </value>
        public string Prefix { get; set; }
    }
}
