using System.Collections.Generic;
using System.Linq;
using SeltaNo.Shared;

namespace BravaTia.Server.DAL.Domain.TokenFlex
{
    /// <summary>
    /// Token Flex Family Default is used for families that are not yet determined. 
    /// This class is converted into TFlexFamily after determining which family the feature belongs to 
    /// </summary>
    public class TFlexFamilyDefault
    {
        public virtual int? ID { get; set; }
        public virtual string FamilyName { get; set; }
        public virtual string Vendor { get; set; }
        public virtual IList<TFlexFamilyFeatureDefault> Features { get; set; }
        public virtual string FeaturesString
        {
            get
            {
                // Sorted for a stable string that can be compared, matching
                // TFlexFamily.FeaturesString.
                return string.Join(";", Features.OrEmpty().Select(f => f.FeatureName).OrderBy(f => f));
            }
            set
            {
                // Rebuilds the feature list with duplicate names removed, each linked back to this
                // family. Empty segments, such as those from "a;;b", become features with empty
                // names; null clears the list.
                Features = value?.Split(';').Distinct().Select(s => new TFlexFamilyFeatureDefault() { FeatureName = s, Family = this }).ToList();
            }
        }
        public virtual int TokenRate { get; set; }
    }
}
