/*
 * Plain holder for one server row of a support report, including its vendor name and ports; three
 * flags are stored as single characters.
 */
namespace BravaTia.Server
{
    public class SupportReportServer
    {
        public string Description { get; set; }
        public string LmType { get; set; }
        public string TimeZone { get; set; }
        public string IsTriad { get; set; }
        public char ServerSideSampling { get; set; }
        public char HasLicenseFile { get; set; }
        public char ShowAllocations { get; set; }

        public string VendorName { get; set; }
        public string Ports { get; set; }
    }
}
