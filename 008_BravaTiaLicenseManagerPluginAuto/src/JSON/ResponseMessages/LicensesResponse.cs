/*
 * The reply of the entitlement-pools request in LicenseService.GetLicenses, holding one list of
 * EntitlementPool entries.
 */
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.ResponseMessages
{
    public class LicensesResponse
    {
        public List<EntitlementPool> entitlementPools { get; set; }
    }
}
