/*
 * Creates this server type's objects: no config control, a new LicenseServerTypeUnifiedXml, and a
 * UnifiedXmlPlugin built from the _type field.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.UnifiedXml
{
    public class UnifuedXmlPluginInitiator : PluginInitiator
    {
      protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            // Returns null, so this initiator provides no UnifiedXmlTypeConfigControl.
            return null;
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeUnifiedXml();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new UnifiedXmlPlugin(_type);
        }
    }
}
