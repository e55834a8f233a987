/*
 * Adds a checkout policy and a sharing limit to the common license manager feature.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.RMS.RMS
{
    internal class RMSFeature : LicenseManagerFeature
    {
        public CheckoutPolicy CheckoutPolicy;
        public int SharingLimit;
    }
}
