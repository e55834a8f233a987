using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// One feature description to create or update. IsPackage is '1' for a package, whose member
    /// features come in PackageFeatures, and '0' otherwise.
    /// </summary>
    public class FeaturesPackagesRequest
    {
        public string Feature { get; set; }
        public string Description { get; set; }
        public string Vendor { get; set; }
        public string FeatureVersion { get; set; }
        public char IsPackage { get; set; }
        public List<FeatureDescription> PackageFeatures { get; set; }
    }
}
