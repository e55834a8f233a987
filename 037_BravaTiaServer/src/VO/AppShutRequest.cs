/*
 * Identifies one license session by server, vendor, feature, workstation, user and handle for an
 * application shutdown request.
 */
namespace BravaTia.Server.VO
{
    public class AppShutRequest
    {
        public string ServerName { get; set; }
        public string Vendor { get; set; }
        public string FeatureName { get; set; }
        public string Workstation { get; set; }
        public string UserName { get; set; }
        public int Handle { get; set; }
    
    }

}
