/*
 * Returns the product licence overview on top of the shared BaseResponse envelope. It carries the
 * licence type and product, the expiry date, the version, the licence manager's name and MAC
 * address, the effective feature list, a billing cart URL and a master ID.
 */
namespace BravaTia.Server.Services.DataContracts
{
    using System.Collections.Generic;
    using Shared.Public;

    public class BravaTiaLicenseOverviewResponse : BaseResponse
    {
        public LicenseManager.MitaRex.Enums.BravaTiaLicenseTypes BravaTiaLicenseType { get; set; }       
        public LicenseManager.MitaRex.Enums.BravaTiaLicensingProduct BravaTiaLicensingProduct { get; set; }        
        public Shared.VO.SlimDateTime BravaTiaLicExpirationDate { get; set; }
        public string Version { get; set; }
        public string LicenseManagerName { get; set; }
        public string LicenseManagerMacAddress { get; set; }
        public List<LicenseManager.Shared.Domain.EffectiveLicenseFeature> EffectiveFeatures { get; set; }
        public string BillingCartURL { get; set; }
        public string MasterID { get; set; }
    }
}
