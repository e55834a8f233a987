/*
 * Selects active features by server, feature and vendor. The parameterless constructor leaves all
 * three null, and the other sets them in one step.
 */
namespace BravaTia.Server.VO
{
    /// <summary>
    /// This is the request to retrieve active features
    /// </summary>
    public class ActiveProductsRequest
    {
        public ActiveProductsRequest()
        {
        }

        public ActiveProductsRequest(string server, string feature, string vendor)
        {
            Server = server;
            Feature = feature;
            Vendor = vendor;
        }

        public string Server { get; set; }

        public string Feature { get; set; }

        public string Vendor { get; set; }
    }
}
