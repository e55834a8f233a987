/*
 * Holds a license manager request: feature and vendor names, plus a message type that starts as
 * GetLicense.
 */
using BravaTia.LicenseManager.Shared.Enums;

namespace BravaTia.LicenseManager.VO
{
    internal class LMRequest
    {
        public LMRequest() { this.MessageType = MessageTypes.GetLicense; }

        public MessageTypes MessageType { get; set; }
        public string FeatureName { get; set; }
        public string VendorName { get; set; }
    }
}
