namespace BravaTia.Server.VO.Licensing
{
    using BravaTia.LicenseManager.MitaRex.Enums;

    /// <summary>
    /// This class represents information about usage of a feature.
    /// </summary>
    public class FeatureUsageInformation
    {
        /// <summary>
        /// Gets or sets name of a feature.
        /// </summary>
        /// <value>
        /// name of a feature.
        /// </value>
        public BravaTiaFeatures FeatureName
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets quantity of licenses constrained by BravaTia License Server properties.
        /// </summary>
        /// <value>
        /// quantity of licenses constrained by BravaTia License Server properties.
        /// </value>
        public int Quantity
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets quantity of licenses constrained by BravaTia License Server properties that are currently in used by BravaTia License Server .
        /// </summary>
        /// <value>
        /// quantity of licenses constrained by BravaTia License Server properties that are currently in used by BravaTia License Server .
        /// </value>
        public int InUse
        {
            get; set;
        }
    }
}
