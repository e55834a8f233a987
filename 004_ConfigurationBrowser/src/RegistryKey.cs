/*
 * Holds one registry value to write or delete: the key path under HKEY_USERS, the value name, and
 * either an int or a text payload. When both payloads are empty, RegistryService.Save deletes the
 * value.
 */
using System;

namespace Configuration.Browser
{
    class RegistryKey
    {
        public string Key { get; set; }
        public string ValueName { get; set; }
        public int? ValueInt { get; set; }
        public string ValueText { get; set; }

        /// <summary>
        /// Value equality over all four fields; an instance of a derived type never equals a base
        /// instance because GetType must match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((RegistryKey)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the same four fields with multiplier 397 so equal instances hash equally;
                // unchecked lets the multiplication wrap on overflow.
                var hashCode = Key?.GetHashCode() ?? 0;
                hashCode = (hashCode * 397) ^ (ValueName?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ ValueInt.GetHashCode();
                hashCode = (hashCode * 397) ^ (ValueText?.GetHashCode() ?? 0);

                return hashCode;
            }
        }

        private bool Equals(RegistryKey other) => string.Equals(Key, other.Key) && string.Equals(ValueName, other.ValueName)
                                                                                 && ValueInt == other.ValueInt &&
                                                                                 string.Equals(ValueText,
                                                                                     other.ValueText);

        public override string ToString()
            => $"Key:{Key}, Value name:{ValueName}, Text value:{ValueText}, Int value: {ValueInt}";
    }

}
