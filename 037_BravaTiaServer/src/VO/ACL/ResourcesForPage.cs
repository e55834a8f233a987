namespace BravaTia.Server.VO.ACL
{
    using System.Collections.Generic;

    /// <summary>
    /// Class that include the parameters for ResourcesPage.aspx.
    /// </summary>
    public class ResourcesForPage
    {
        /// <summary>
        /// Gets or sets the start Record.
        /// </summary>
        /// <value>
        /// The start Record.
        /// </value>
        public int StartRecord
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of record.
        /// </summary>
        /// <value>
        /// The number of record.
        /// </value>
        public int NumberOfRecord
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        /// <value>
        /// The direction.
        /// </value>
        public string Direction
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the sort.
        /// </summary>
        /// <value>
        /// The sort.
        /// </value>
        public List<string> Sort
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the search name.
        /// </summary>
        /// <value>
        /// The name of the search.
        /// </value>
        public string SearchName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the search description.
        /// </summary>
        /// <value>
        /// The description of the search.
        /// </value>
        public string SearchDescription
        {
            get;
            set;
        }
    }
}
