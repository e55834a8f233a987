namespace BravaTia.Server.VO
{
    /// <summary>
    /// The REQ_PERFEATURE_DATA request: the feature (with its keyword, if any) of the option file
    /// OptFileID whose permissions are asked for; Error tells why the request could not be read.
    /// </summary>
    public class PerFeatureDataRequest
    {
        public string Error { get; set; }
        public OptionFileFeature Feature { get; set; }
        public int OptFileID { get; set; }
    }
}
