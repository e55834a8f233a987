/*
 * Hands out one alias name per query node. On a node's first request it derives a one-letter key
 * from the node's runtime type name and draws the next name from a generator kept per key. Later
 * requests for the same node return the stored name.
 */
using System;
using System.Collections.Generic;
using BravaTia.Shared;
using SeltaNo.Shared;

namespace SeltaNo.DbCore.HqlLayer
{
    internal sealed class HqlAliasManager
    {
        private readonly Func<object, string> GetKeyFromType = ((Func<object, string>)(item =>
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            var name = item.GetType().Name;
            // Takes the fourth character of the type name when the name is longer than three
            // characters, otherwise the first, and lowercases it. For HqlTable<T>, whose runtime
            // name is HqlTable`1, that gives "t".
            return name.Substring(name.Length > 3 ? 3 : 0, 1).ToLowerInvariant();
        })).Memoize(null, 0);

        internal HqlAliasManager()
        {
            NameGenerators = new Dictionary<string, NameGenerator>();
            Aliases = new Dictionary<IHqlItem, string>();
        }

        private IDictionary<string, NameGenerator> NameGenerators { get; }

        private IDictionary<IHqlItem, string> Aliases { get; }

        public string GetAlias(IHqlItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if (!Aliases.TryGetValue(item, out string alias))
            {
                string key = GetKeyFromType(item);
                // Each key gets one generator with the format "{key}_{0}", created on first use
                // and shared by every node with that key, so nodes of the same type draw
                // successive names from it.
                alias = NameGenerators.GetOrAdd(key, k => new NameGenerator($"{k}_{{0}}", null)).Next();
                Aliases[item] = alias;
            }

            return alias;
        }
    }
}
