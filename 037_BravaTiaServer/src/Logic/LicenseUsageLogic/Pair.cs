/*
 * Builds a KeyValuePair with its type arguments inferred from the two arguments, so callers need
 * not spell them out.
 */
using System.Collections.Generic;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    internal static class Pair
    {
        public static KeyValuePair<TKey, TValue> Create<TKey, TValue>(TKey key, TValue value)
        {
            return new KeyValuePair<TKey, TValue>(key, value);
        }
    }
}
