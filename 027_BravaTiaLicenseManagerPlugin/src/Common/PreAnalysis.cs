namespace BravaTia.LicenseManager.Plugin.Common
{
    /// <summary>
    /// This class represents the result of pre analyze of FILExx file. before we scan all the license file.
    /// </summary>
    public class PreAnalysis
    {
        /// <summary>
        /// A new result does not claim identical usage until analysis finds it.
        /// </summary>
        public PreAnalysis()
        {
            this.IsSameUsage = false;
        }

        /// <summary>
        /// Indication of identical usage of this license in other port/host combination
        /// </summary>
        public bool IsSameUsage { get; set; }

        /// <summary>
        /// License Manager Header of current license
        /// </summary>
        public ILicenseManagerHeader Header { get; set; }
    }
}
