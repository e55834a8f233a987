/*
 * Identifies the RLM license server type, registers its single configuration item rlm_stat_path
 * with an empty default value, and reports that administration is unsupported while denial
 * tracking is supported.
 */
using System;

using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    internal class LicenseServerTypeRLM : LicenseServerType
    {
        public override string Type
        {
            get { return "RLM"; }
        }

        public override void InitDefaultConfigItems()
        {
            _configNames.Add("rlm_stat_path");
            _configValues.Add("rlm_stat_path", "");
        }

        public override bool SupportsAdministration
        {
            get { return false; }
        }

        public override bool SupportDenials
        {
            get { return true; }
        }
    }
}
