using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.UnifiedXml
{
    /// <summary>
    /// Represents the key for grouping LMResults
    /// </summary>
    public class LMResultFeatureKey
    {
        private string _name;
        private string _vendor;
        private string _version;
        private string _additionalKey;
        private LicenseTypes _licenseType;


        /// <summary>
        /// Construct and initialize the key values 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="vendor"></param>
        /// <param name="version"></param>
        /// <param name="additionalKey"></param>
        /// <param name="licenseType"></param>
        public LMResultFeatureKey(string name, string vendor, string version, string additionalKey, LicenseTypes licenseType)
        {
            _name = name;
            _vendor = vendor;
            _version = version;
            _additionalKey = additionalKey;
            _licenseType = licenseType;
        }


        /// <summary>
        /// Override the system hashcode computation
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Throws if _name is null, while the other string fields fall back to empty. Each
            // field is shifted by a different amount so that swapped values, such as vendor and
            // version, are less likely to hash the same.
            return (_name.GetHashCode() ^
                (_vendor ?? string.Empty).GetHashCode() << 1 ^
                (_version ?? string.Empty).GetHashCode() << 2 ^
                (_additionalKey ?? string.Empty).GetHashCode() << 3 ^
                (_licenseType.GetHashCode() << 4));
        }


        /// <summary>
        /// Overrides the default equals implementation
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            bool result = false;

            // Any non-key object, null included, compares unequal.
            if (obj is LMResultFeatureKey)
            {
                // String == compares by value, and two null optional fields count as equal, which
                // agrees with the empty-string fallback in GetHashCode.
                result = (_name == ((obj as LMResultFeatureKey)._name) &&
                    _vendor == ((obj as LMResultFeatureKey)._vendor) &&
                    _version == ((obj as LMResultFeatureKey)._version) &&
                    _additionalKey == ((obj as LMResultFeatureKey)._additionalKey) &&
                    _licenseType == ((obj as LMResultFeatureKey)._licenseType));
            }
            return result;
        }


        /// <summary>
        /// Overrides the default ToString implementation
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return
                string.Format("Name:{0}, Vendor:{1}, Version:{2}, AdditionaKey:{3}, LicenseType:{4}",
                  _name, _vendor, _version, _additionalKey, _licenseType);
        }
    };
}
