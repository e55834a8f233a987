/*
 * Declares the CodeMeter server type, which offers no administration and has one setting,
 * cmu_path, defaulting to an empty string.
 */
using System;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.CodeMeter
{
    class LicenseServerTypeCodeMeter : LicenseServerType
    {
        public override String Type
        {
            get { return "CodeMeter"; }
        }
        public override bool SupportsAdministration => false;
        public override void InitDefaultConfigItems()
        {
            _configNames.Add("cmu_path");
            _configValues.Add("cmu_path", "");
        }
    }
}
