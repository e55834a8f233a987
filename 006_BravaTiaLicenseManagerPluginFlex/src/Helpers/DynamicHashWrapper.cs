/*
 * Wraps a dynamic value that is also an IDictionary<string, object> so that it can serve as a
 * dictionary or set key. The entries are copied at construction, so later changes to Value do not
 * affect hashing or equality. The hash is the XOR of the non-null values' hashes, computed once
 * and cached. Equality requires the same key set, the same hash and equal values under every key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Helpers
{
    public class DynamicHashWrapper
    {
        /// <summary>
        /// Compares two key sets by content, ignoring order.
        /// </summary>
        private static IEqualityComparer<HashSet<string>> keyComparer = HashSet<string>.CreateSetComparer();

        private Dictionary<string, object> dict;
        private HashSet<string> keys;
        public dynamic Value { get; private set; }

        private int? _hashCode;

        public DynamicHashWrapper(dynamic value)
        {
            this.Value = value;
            // A value that is not a string-keyed dictionary makes the cast yield null, and the
            // Dictionary constructor then throws.
            this.dict = new Dictionary<string, object>(value as IDictionary<string, object>);
            this.keys = new HashSet<string>(this.dict.Keys);
        }

        public override int GetHashCode()
        {
            if (!_hashCode.HasValue)
            {
                int currentHashCode = 0;
                // XOR does not depend on order, so sorting does not change the result. Keys are
                // not hashed, and equal values cancel out: {a=1, b=1} hashes to 0.
                foreach (KeyValuePair<string, object> pair in dict.OrderBy(p => p.Key))
                {
                    if (pair.Value != null)
                    {
                        currentHashCode = currentHashCode ^ pair.Value.GetHashCode();
                    }
                }
                _hashCode = currentHashCode;
            }
            return _hashCode.Value;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is DynamicHashWrapper))
            {
                return false;
            }

            DynamicHashWrapper other = obj as DynamicHashWrapper;
            // Equality means the same key set, an equal hash and equal values for every key.
            return keyComparer.Equals(this.keys, other.keys) && this.GetHashCode() == other.GetHashCode()
                && this.dict.All(p => object.Equals(p.Value, other.dict[p.Key]));
        }

        public override string ToString()
        {
            return string.Join(", ", this.dict.Select(d => d.Key + "=" + d.Value).ToList());
        }
    }
}
