namespace BravaTia.Server.VO.Licensing
{
    /// <summary>
    /// This class represents information about amount of available licenses of a feature.
    /// </summary>
    public class FeatureAvailability
    {
        /// <summary>
        /// Gets or sets name of a feature.
        /// </summary>
        /// <value>
        /// name of a feature.
        /// </value>
        public string FeatureName
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets name of vendor.
        /// </summary>
        /// <value>
        /// name of vendor.
        /// </value>
        public string VendorName
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets amount of currently available licenses.
        /// </summary>
        /// <value>
        /// amount of currently available licenses.
        /// </value>
        public int Quantity
        {
            get; set;
        }
    }
}
