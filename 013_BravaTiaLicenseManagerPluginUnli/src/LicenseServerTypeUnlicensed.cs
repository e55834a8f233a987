/*
 * Defines the unlicensed server type by reusing the unmanaged base type unchanged.
 */
using SeltaNo.Shared.LicenseServerPlugin;

namespace BravaTia.LicenseManager.Plugin.Unlicensed
{
    class LicenseServerTypeUnlicensed : LicenseServerTypeUnmanaged
    {
        public LicenseServerTypeUnlicensed() : base()
        {}
    }
}
