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
    }
}
