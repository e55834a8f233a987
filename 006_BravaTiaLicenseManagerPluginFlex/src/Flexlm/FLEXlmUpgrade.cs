/*
 * A FLEXlm license that also records the version it upgrades to; ToString lists vendor, feature,
 * from and to version, expiry and quantity.
 */
namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    public class FLEXlmUpgrade : FLEXlmLicense
    {
        public string ToVersion { get; set; }

        public override string ToString()
        {
            return string.Format("FLEXlmUpgrade vendor: {0} name: {1} from version: {2} to version: {3} expiration date: {4}, quantity: {5}",
                Vendor, FeatureName, Version, ToVersion, ExpirationDate, Quantity);
        }
    }
}
