namespace BravaTia.Server.Services.DataContracts.NNU
{
    /// <summary>
    /// One node-locked (NNU) license and how many of its seats the options file allocates.
    /// </summary>
    public class NNUAllocation
    {
        public string Vendor { get; set; }
        public int ServerId { get; set; }
        public string ServerName { get; set; }
        public string FeatureName { get; set; }
        public string Version { get; set; }
        public string AssetInfo { get; set; }
        public int Quantity { get; set; }
        public int Allocated { get; set; }
        public int Available { get; set; }
    }
}
