/*
 * Value object for one keyword entry of an option file, with equality over all three strings so it
 * can be used in sets or as a dictionary key.
 */
namespace BravaTia.Server.VO
{
    public class OptionFileFeature
    {
        public string FeatureName { get; set; }

        public string KeywordName { get; set; }

        public string KeywordValue { get; set; }

        public OptionFileFeature()
        {
        }

        public OptionFileFeature(string featureName, string keywordName, string keywordValue)
        {
            FeatureName = featureName;
            KeywordName = keywordName;
            KeywordValue = keywordValue;
        }

        /// <summary>
        /// Equal only to another OptionFileFeature whose three strings match exactly under
        /// case-sensitive ordinal comparison; two nulls in the same field match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is OptionFileFeature other))
            {
                return false;
            }

            return Equals(FeatureName, other.FeatureName) && Equals(KeywordName, other.KeywordName) && Equals(KeywordValue, other.KeywordValue);
        }

        /// <summary>
        /// XOR of the three string hashes, with null counting as 0; equal objects always hash
        /// alike, while swapping values between fields gives the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (FeatureName?.GetHashCode() ?? 0) ^
                   (KeywordName?.GetHashCode() ?? 0) ^
                   (KeywordValue?.GetHashCode() ?? 0);
        }
    }
}
