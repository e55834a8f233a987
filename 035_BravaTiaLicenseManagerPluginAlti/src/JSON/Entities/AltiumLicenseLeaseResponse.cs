/*
 * Maps one lease from a per-license leases response. GetLeaseResponse's per-license arrays become
 * lists of these inside ListOfLeases. It has the same fields as Leas.
 */
namespace BravaTia.LicenseManager.Plugin.Altium.JSON.Entities
{
    public class AltiumLicenseLeaseResponse
    {
        public string Id { get; set; }
        public string ParentLicenseId { get; set; }
        public string ContactId { get; set; }
        public string ContactName { get; set; }
        public string StartDate { get; set; }
        public double StartDateValue { get; set; }
        public double UsedHours { get; set; }
        public string ExpirityDate { get; set; }
        public double ExpirityDateValue { get; set; }
    }
}
