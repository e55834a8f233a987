/*
 * Names a vendor together with a process ID for one request.
 */
namespace BravaTia.Server.VO
{
    public class AddVendorFeaturesRequest
    {
        public int   ProcessID { get; set; }
        public string Vendor { get; set; }
    }
}
