/*
 * An immutable key that identifies an RLM feature by name, vendor, version, duplicate group,
 * duplicate quantity and license type, for hash-based lookups.
 */
using System;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    public class RLMFeatureKey
    {
        private string _name;
        private string _vendor;
        private string _version;
        private FLEXlmDupGroup _dupGroup;
        private LicenseTypes _licenseType;
        private int _dupQuantity;

        public RLMFeatureKey(string name, string vendor, string version, FLEXlmDupGroup dupGroup, int dupQuantity, LicenseTypes licenseType)
        {
            _name = name;
            _vendor = vendor;
            _version = version;
            _dupGroup = dupGroup;
            _dupQuantity = dupQuantity;
            _licenseType = licenseType;
        }

        /// <summary>
        /// Each field's hash is shifted left by 0, 1, 3, 5, 7 or 9 bits before the XOR, because
        /// &lt;&lt; binds tighter than ^. A null vendor or version hashes as an empty string, but a
        /// null name throws.
        /// </summary>
        public override int GetHashCode()
        {
            return _name.GetHashCode() ^ (_vendor ?? String.Empty).GetHashCode() << 1 ^ (_version ?? String.Empty).GetHashCode() << 3 ^
                    _dupGroup.GetHashCode() << 5 ^ _dupQuantity.GetHashCode() << 7 ^ _licenseType.GetHashCode() << 9;
        }

        public override bool Equals(object obj)
        {
            bool retVal = false;

            if (obj is RLMFeatureKey)
            {
                // All six fields must match. Strings are compared by value with ==, so a null
                // field matches only null.
                retVal =
                    _name == (obj as RLMFeatureKey)._name && _vendor == (obj as RLMFeatureKey)._vendor && _version == (obj as RLMFeatureKey)._version &&
                    _dupGroup == (obj as RLMFeatureKey)._dupGroup && _dupQuantity == (obj as RLMFeatureKey)._dupQuantity && _licenseType == (obj as RLMFeatureKey)._licenseType;
            }

            return retVal;
        }

        public override string ToString()
        {
            // Share shows the duplicate group and duplicate quantity joined by a colon.
            return String.Format("Name='{0}', Vendor='{1}', Version='{2}', Share='{3}:{4}', LicenseType='{5}'", _name, _vendor, _version, _dupGroup, _dupQuantity, _licenseType);
        }
    }
}
