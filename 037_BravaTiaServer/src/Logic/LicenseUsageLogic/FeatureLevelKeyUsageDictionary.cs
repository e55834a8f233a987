/*
 * Groups a set of license usages by the FeatureLevelKey that FeatureLevelKey.Create builds for the
 * given key type. Get then returns the usages for a key. Keys match through their Equals and
 * GetHashCode, so a FeatureLevelKeySpecificPool separates usages by version, license type and
 * additional key.
 */
namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    using BravaTia.LicenseManager.Plugin.Common;
    using BravaTia.LicenseManager.Plugin.Common.Enums;
    using BravaTia.Server.DAL.Domain;
    using System.Collections.Generic;
    using System.Linq;

    class FeatureLevelKeyUsageDictionary
    {
        Dictionary<FeatureLevelKey, List<IUsage>> _usageLevelDictionary;
        
        internal FeatureLevelKeyUsageDictionary(FeatureLevelKeyType levelKeyType, HashSet<LicenseInUseHS> usageList)
        {
            _usageLevelDictionary = usageList
                .GroupBy(sess => FeatureLevelKey.Create(levelKeyType, sess))
                .ToDictionary(g => g.Key, g => g.ToList<IUsage>());
        }

        internal List<IUsage> Get(FeatureLevelKey featureLevelKey)
        {
            if(_usageLevelDictionary.ContainsKey(featureLevelKey)) 
            {
                return _usageLevelDictionary[featureLevelKey];
            }
            // A key with no usages returns a new empty list. Callers may add to it, but nothing is
            // stored back in the dictionary.
            return new List<IUsage>();
        }
    }
}
