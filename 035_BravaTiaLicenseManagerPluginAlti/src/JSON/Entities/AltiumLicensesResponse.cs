/*
 * Maps the licenses response: a message and a list of License records. Each record carries its
 * product, activation code, counts, dates and status flags, plus nested Leas entries. The
 * commander reads only each License's Id. The whole object is parsed again into the merged output
 * and serialized with it.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Altium.JSON.Entities
{
    public class Leas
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

    public class License
    {
        /// <summary>
        /// Appended as it is to the leases URL, with one request made per license.
        /// </summary>
        public string Id { get; set; }
        public string ProductName { get; set; }
        public string ActivationCode { get; set; }
        public string UserCount { get; set; }
        public string StartDate { get; set; }
        public string ExpirityDate { get; set; }
        public double ExpirityDateValue { get; set; }
        public string SubscriptionStatus { get; set; }
        public object Activated { get; set; }
        public bool ImportEnabled { get; set; }
        public bool HaveActiveLeases { get; set; }
        public int CanBeReleased { get; set; }
        public string PermissionSetId { get; set; }
        public List<Leas> Leases { get; set; }
    }

    public class AltiumLicensesResponse
    {
        public object Message { get; set; }
        public List<License> Licenses { get; set; }
    }
}
