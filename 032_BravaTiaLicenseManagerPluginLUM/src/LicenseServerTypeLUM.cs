using log4net;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.LUM.LUM;
using System;
using System.Collections.Generic;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.LUM
{
    /// <summary>
    /// License server type is a data structure, base on it we init all the UI and connection settings
    /// </summary>
    class LicenseServerTypeLUM : LicenseServerType
    {
        /// <summary>
        /// Key under which the rest of the plug-in looks this type up; changing it detaches saved
        /// servers of this type.
        /// </summary>
        public override string Type { get { return "LUM"; } }
        public override void InitDefaultConfigItems()
        {
            // The only setting is the i4blt path; it starts empty and is read back by the config
            // control and the command builder.
            _configNames = new List<string>();
            _configNames.Add("lum_i4blt_path");
            _configValues.Add("lum_i4blt_path", "");
        }

        public override bool SupportsAdministration
        {
            get
            {
                return true;
            }
        }

        public override bool SupportDenials
        {
            get
            {
                return true;
            }
        }
    }
}
