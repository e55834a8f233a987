/*
 * Plain holder for one vendor-defined entry: name, version, vendor, value, issuing and expiration
 * dates, and MasterID, with no logic.
 */
namespace BravaTia.Server.VO.Licensing
{
    using System;

    public class VendorDeinedInformation
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string VendorName { get; set; }

        public string Value { get; set; }

        public DateTime ExpirationDate { get; set; }

        public DateTime IssuingDate { get; set; }

        public string MasterID { get; set; }
    }
}
