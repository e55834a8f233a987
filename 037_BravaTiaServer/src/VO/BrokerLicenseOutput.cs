using BravaTia.LicenseManager.Plugin.Execute;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// License output that also carries its id in the log.
    /// </summary>
    public class BrokerLicenseOutput : LicenseOutput
    {
        /// <summary>
        /// Id in log
        /// </summary>
        public int LMUtilOutputID { get; set; }
    }
}
