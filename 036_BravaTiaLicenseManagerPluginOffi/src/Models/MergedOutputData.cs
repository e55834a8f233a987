/*
 * Groups the three deserialized responses (users, subscribed SKUs, organization) under one object.
 */
using BravaTia.LicenseManager.Plugin.Office365Cloud.JSON;

namespace BravaTia.LicenseManager.Plugin.Office365Cloud.Models
{
    public class MergedOutputData
    {
        public UserJSON Users { get; set; }
        public SubscribedSkusJSON SubscribedSkus { get; set; }
        public OrganizationJSON Organization { get; set; }
    }
}
