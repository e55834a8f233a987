/*
 * Declares the BetaLM server type, its single setting and its capability flags.
 */
using System;
using BravaTia.Shared.Public;


namespace BravaTia.LicenseManager.Plugin.BetaLM
{
    class LicenseServerTypeBetaLM : LicenseServerType
    {
        public override string Type
        {
            get
            {
                return "BetaLM";
            }
        }

        public override void InitDefaultConfigItems()
        {
            // beta_lm_path starts empty, so BetaLMConfig adds no commands until a path to an
            // existing file is saved.
            _configNames.Add("beta_lm_path");

            _configValues.Add("beta_lm_path", "");
        }

        public override bool SupportsAdministration
        {
            get
            {
                return false;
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
