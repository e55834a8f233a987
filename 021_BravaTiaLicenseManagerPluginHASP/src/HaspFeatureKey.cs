/*
 * Serves as a value key for a HASP feature. Two keys are equal when name, vendor, additional key
 * and license type all match. The hash is built from the same four fields, so keys work in
 * dictionaries and sets.
 */
using BravaTia.Shared.Public.Enums;
using System.Diagnostics.CodeAnalysis;

namespace BravaTia.LicenseManager.Plugin.HASP
{
    public class HaspFeatureKey
    {
        private string _name;
        private string _vendor;
        private string _additionalKey;
        private LicenseTypes _licenseType;

        public HaspFeatureKey(string name, string vendor, string additionalKey, LicenseTypes licenseType)
        {
            _name = name;
            _vendor = vendor;
            _additionalKey = additionalKey;
            _licenseType = licenseType;
        }

        public override int GetHashCode()
        {
            // Shifts bind tighter than XOR, so the field hashes are shifted by 0, 1, 3 and 4 bits
            // before combining. A null vendor or additional key hashes like an empty string;
            // Equals still tells null and empty apart, which only causes a hash collision.
            return _name.GetHashCode() ^ (_vendor ?? string.Empty).GetHashCode() << 1 ^ (_additionalKey ?? string.Empty).GetHashCode() << 3 ^ _licenseType.GetHashCode() << 4;
        }

        public override bool Equals(object obj)
        {
            bool res = false;

            // Any other type, or null, yields false.
            if (obj is HaspFeatureKey)
            {
                res = _name == (obj as HaspFeatureKey)._name
                    && _vendor == (obj as HaspFeatureKey)._vendor
                    && _additionalKey == (obj as HaspFeatureKey)._additionalKey
                    && _licenseType == (obj as HaspFeatureKey)._licenseType;
            }
            return res;
        }
    }
}
