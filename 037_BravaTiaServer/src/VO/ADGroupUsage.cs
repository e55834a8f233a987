/*
 * Holds one directory group's license consumption on a single server, vendor and feature, beside
 * the totals it is measured against. The constructor copies its nine arguments into the matching
 * properties and computes nothing.
 */
namespace BravaTia.Server.VO
{
    internal class ADGroupUsage
    {
        public string GroupName { get; set; }
        public decimal Usage { get; set; }
        public decimal TotalUsage { get; set; }
        public decimal RelativeConsumption { get; set; }
        public decimal TotalAvailable { get; set; }
        public decimal Utilization { get; set; }
        public string Server { get; set; }
        public string Vendor { get; set; }
        public string Feature { get; set; }

        /// <summary>
        /// Values are stored as given, so nothing checks that RelativeConsumption or Utilization
        /// agree with the usage and total figures.
        /// </summary>
        public ADGroupUsage(string groupName, decimal groupUsage, decimal totalUsage, decimal groupRelativeConsumption, decimal totalAvailable, decimal utilization,
                            string server, string vendor, string feature)
        {
            this.GroupName = groupName;
            this.Server = server;
            this.Vendor = vendor;
            this.Feature = feature;
            this.Usage = groupUsage;
            this.TotalAvailable = totalAvailable;
            this.Utilization = utilization;
            this.TotalUsage = totalUsage;            
            this.RelativeConsumption = groupRelativeConsumption;
        }
    }
}
