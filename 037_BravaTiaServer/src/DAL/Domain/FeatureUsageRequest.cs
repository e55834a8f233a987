/*
 * Describes one request to use a feature: the vendor, the feature name and version, an optional
 * license type, an additional key, and the requesting user and server.
 */
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Domain
{
    internal class FeatureUsageRequest
    {
        public virtual int ID { get; set; }

        public virtual string VendorName { get; set; }

        public virtual string FeatureName { get; set; }

        public virtual string FeatureVersion { get; set; }

        public virtual LicenseTypes? LicenseType { get; set; }

        public virtual string AdditionalKey { get; set; }

        public virtual User RequestUser { get; set; }

        public virtual LicenseServer RequestServer { get; set; }
    }
}
