using BravaTia.LicenseManager.Shared.Domain;
namespace BravaTia.LicenseManager.Shared.Enums
{
    /// <summary>
    /// Represents the policies that can be defined for a particular <see cref="LicenseFeature"/>
    /// <remarks><see cref="LicenseFeature.Policy"/></remarks>
    /// </summary>
    public enum FeaturePolicies
    {
        /// <summary>
        /// Overwrites existing amount of the particular <see cref="LicenseFeature"/> with new one        
        /// </summary>
        overwrite,

        /// <summary>
        /// Increments existing amount with the new one of the particular <see cref="LicenseFeature"/>        
        /// </summary>
        increment,

        /// <summary>
        /// Denies the particular <see cref="LicenseFeature"/> (installer's policy name)
        /// </summary>
        Deny
    }
}
