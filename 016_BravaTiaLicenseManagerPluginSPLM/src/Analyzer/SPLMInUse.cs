/*
 * Holds one in-use seat record: user name, workstation, IP address, feature name and checkout
 * start time. The constructor sets all five and each property stays writable afterwards; with no
 * access modifier the class is internal to the assembly.
 */
using System;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.SPLM.Analyzer
{
    class SplmInUse
    {
        public string UserName { get; set; }
        public string Workstation { get; set; }
        public string Ip { get; set; }
        public DateTime StartTime { get; set; }
        public string FeatureName { get; set; }

        public SplmInUse(string userName, string workstationName, string ipAdd, string featureName, DateTime startTime)
        {
            UserName = userName;
            Workstation = workstationName;
            Ip = ipAdd;
            FeatureName = featureName;
            StartTime = startTime;
        }        
    }
}
