/*
 * Reuses the shared LicenseServerTypeUnifiedXml base unchanged under this namespace.
 */
namespace BravaTia.LicenseManager.Plugin.UnifiedXml
{
    class LicenseServerTypeUnifiedXml : SeltaNo.Shared.LicenseServerPlugin.LicenseServerTypeUnifiedXml
    {
    }
}
