namespace BravaTia.Server.VO
{
    /// <summary>
    /// Asks for the full list of features (with their permissions) of the option file OptFileID.
    /// </summary>
    public class FullFeaturesListRequest
    {
        public int OptFileID { get; set; }
    }
}
