/*
 * A procurement record whose SetFromLicense copies an RLMLicense's dates, signatures, status,
 * policy and info fields. RLMFeature.SetFromLicense creates one of these for each license and adds
 * it to the feature's Procurements.
 */
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    public class RLMProcurement : Procurement
    {
        public void SetFromLicense(RLMLicense lic)
        {
            AssetInfo = lic.AssetInfo;
            Borrow = lic.Borrow;
            DistInfo = lic.DistInfo;
            ExpirationDate = lic.ExpirationDate;
            Issuer = lic.Issuer;
            IssuingDate = lic.IssuingDate;
            Notice = lic.Notice;
            Overdraft = lic.Overdraft;
            Policy = lic.Policy;
            // Quantity is copied onto the feature as well as here, so each procurement keeps its
            // own license count.
            Quantity = lic.Quantity;
            Sign2 = lic.Sign2;
            Signature = lic.Signature;
            SN = lic.SN;
            StartDate = lic.StartDate;
            Status = lic.Status;
            UserInfo = lic.UserInfo;
            VendorInfo = lic.VendorInfo;
        }
    }
}
