/*
 * Describes the LM-X server type. It reports the type string "LMX" and registers one setting,
 * lmx_endutil_path, which LMXConfig reads to find the query executable. The default value is
 * empty, so no query commands are built until a path is set.
 */
using System.Windows.Forms;
using log4net;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.LMX
{
    class LicenseServerTypeLMX : LicenseServerType
    {
        #region Public properties

        public override string Type
        {
            get { return "LMX"; }
        }

        public override void InitDefaultConfigItems()
        {
            _configNames.Add("lmx_endutil_path");
            _configValues.Add("lmx_endutil_path", "");
        }

        public override bool SupportsAdministration
        {
            get { return false; }

        }
 
         #endregion

    }
}
