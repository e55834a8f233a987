/*
 * Names the two policies a feature can carry: overwrite and increment.
 */
namespace BravaTia.LicenseManager.Enums {
    
    public enum FeaturePolicies {
        overwrite,
        increment,
    }
}
