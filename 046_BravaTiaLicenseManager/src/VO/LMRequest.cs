/*
 * Request message naming a feature and vendor. The constructor presets the message type to
 * Request, so callers only need to set the two names.
 */
using BravaTia.LicenseManager.Shared.Enums;

namespace BravaTia.LicenseManager.VO
{
    class LMRequest
    {
        public MessageTypes MessageType
        {
            get;
            set;
        }

        public string FeatureName
        {
            get;
            set;
        }

        public string VendorName
        {
            get;
            set;
        }

        public LMRequest()
        {
            MessageType = MessageTypes.Request;
        }
    }
}
