using System;
using System.Collections.Generic;

using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Flexlm
{
    ///<summary>
    ///  LicenseServerType implementation for Flexlm
    ///</summary>
    internal class LicenseServerTypeFlexlm : LicenseServerType
    {

		#region LicenseServerTypeBase Properties Override
		
        public override String Type
        {
            get { return "FLEXlm"; }
        }

        #endregion

        #region LicenseServerTypeBase Methods Override

        /// <summary>
        /// The key order in _configNames must be kept; lm_path defaults to empty, so the tool is
        /// looked up by file name alone.
        /// </summary>
        public override void InitDefaultConfigItems()
        {
            //The config item keys. Used to get the items from the dictionary when building the commands, etc.
            //!!! Must be ordered !!!
            _configNames = new List<String> {"lm_fileName", "lm_path"};
            _configValues.Add("lm_fileName", "lmutil.exe");
            _configValues.Add("lm_path", "");
        }

        /// <summary>
        /// Administration and denials are supported, which the removal command and denial analysis
        /// depend on.
        /// </summary>
        public override Boolean SupportsAdministration
        {
            get { return true; }
        }

        public override bool SupportDenials
        {
            get { return true; }
        }

        #endregion

		
    }
}
