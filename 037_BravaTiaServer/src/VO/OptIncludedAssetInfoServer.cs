using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// Asset information for an entity on a license server, per feature.
    /// </summary>
    public class OptIncludedAssetInfoServer
    {
        public string FeatureName { get; set; }
        public int EntityType { get; set; } 
        public int EntityId { get; set; }
        public string AssetInfo { get; set; }
        public int LicenseServerID { get; set; }

        /// <summary>
        /// LicenseServerID under the name the NNU allocation reads.
        /// </summary>
        public int LicenseServerId
        {
            get { return LicenseServerID; }
            set { LicenseServerID = value; }
        }

        /// <summary>
        /// The asset info is the license's additional key; the same value as AssetInfo.
        /// </summary>
        public string AdditionalKey
        {
            get { return AssetInfo; }
            set { AssetInfo = value; }
        }

        /// <summary>
        /// The feature version the rule is limited to; null when the rule names none.
        /// </summary>
        public string Version { get; set; }
    }
}
