namespace BravaTia.Server.VO
{
    /// <summary>
    /// One vendor name of the vendors list.
    /// </summary>
    public class VendorResponse
    {
        public VendorResponse()
        {
        }

        public VendorResponse(string vendor)
        {
            Vendor = vendor;
        }

        public string Vendor { get; set; }
    }
}
