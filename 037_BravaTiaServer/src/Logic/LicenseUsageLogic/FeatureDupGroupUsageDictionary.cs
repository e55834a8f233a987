/*
 * Groups a set of license usages by UsageGroupByKey once, at construction, and then serves
 * lookups. Grouping relies on the equality of UsageGroupByKey, so usages with equal keys share one
 * list.
 */
using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    class FeatureDupGroupUsageDictionary
    {
        Dictionary<UsageGroupByKey, List<IUsage>> _usageDupGroupDictionary;

        internal FeatureDupGroupUsageDictionary(HashSet<LicenseInUseHS> usageList)
        {
            _usageDupGroupDictionary = usageList
                    .GroupBy(sess => UsageGroupByKey.Create(sess))
                    .ToDictionary(g => g.Key, g => g.ToList<IUsage>());
        }

        internal List<IUsage> Get(UsageGroupByKey usageGroupByKey)
        {
            if (_usageDupGroupDictionary.ContainsKey(usageGroupByKey))
            {
                return _usageDupGroupDictionary[usageGroupByKey];
            }
            // A missing key returns a new empty list. Anything added to that list is not stored in
            // the dictionary.
            return new List<IUsage>();
        }

        /// <summary>
        /// Returns a copy of the keys, so changing the returned list does not affect the
        /// dictionary.
        /// </summary>
        internal List<UsageGroupByKey> GetKeys()
        {
            return _usageDupGroupDictionary.Keys.ToList();
        }
    }
}
