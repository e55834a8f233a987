/*
 * Declares the Licman server type, which offers no administration. It registers one config item,
 * licman_appl_path, and its blank default leaves LicmanConfig building no commands.
 */
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Licman
{
    class LicenseServerTypeLicman : LicenseServerType
    {
        #region properties (read-only)

        public override bool SupportsAdministration => false;
        public override string Type => "Licman";

        #endregion properties

        #region public methods

        public override void InitDefaultConfigItems()
        {

            _configNames.Add("licman_appl_path");
            _configValues.Add("licman_appl_path", "");

        }
        #endregion public methods

    }
}
