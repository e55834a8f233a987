namespace BravaTia.Server.VO.ACL
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// The suppression keeps the name Start even though it matches a keyword in another language.
    /// </summary>
    [SuppressMessage(
        "Microsoft.Naming",
        "CA1716:IdentifiersShouldNotMatchKeywords",
        MessageId = "Start",
        Justification = "Legacy")]
    public class LoginPerPage
    {
        /// <summary>
        /// Gets or sets the start.
        /// </summary>
        /// <value>
        /// The start.
        /// </value>
        public int Start
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of record in page.
        /// </summary>
        /// <value>
        /// The number of record in page.
        /// </value>
        public int NumberOfRecordInPage
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the search.
        /// </summary>
        /// <value>
        /// The search.
        /// </value>
        public string Search
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the order.
        /// </summary>
        /// <value>
        /// The order.
        /// </value>
        public string Order
        {
            get;
            set;
        }
    }
}
