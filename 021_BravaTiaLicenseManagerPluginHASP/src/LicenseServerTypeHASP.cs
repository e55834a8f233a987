/*
 * Describes the HASP server type: it is identified as "HASP", sets no default configuration items
 * and does not support administration.
 */
using BravaTia.Shared.Public;
using System.Diagnostics.CodeAnalysis;

namespace BravaTia.LicenseManager.Plugin.HASP
{
    internal class LicenseServerTypeHASP : LicenseServerType
    {
        public override string Type
        {
            get { return "HASP"; }
        }

        public override void InitDefaultConfigItems()
        {	
        }

        public override bool SupportsAdministration
        {
            get { return false; }
        }
    }
}
