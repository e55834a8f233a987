/*
 * Wrapper shape from GetLeaseResponse, holding one inner lease list per license.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Altium.JSON.Entities
{
    public class ListOfLeases
    {
        public List<List<AltiumLicenseLeaseResponse>> Leases { get; set; }
    }
}
