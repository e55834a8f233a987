/*
 * Indexes stored usage sessions by the ID of their parent license, so the sessions of one feature
 * can be fetched without scanning the whole set.
 */
using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// Данный класс хранит и используется для обработки сессий для каждой фичи
    /// </summary>
    class FeatureUsageDictionary
    {
        private Dictionary<int, List<IUsage>> _usageDictionary;

        internal FeatureUsageDictionary(HashSet<LicenseInUseHS> usageList)
        {
            _usageDictionary = usageList.GroupBy(sess => sess.ParentLicense.ID)
                                        .ToDictionary(g => g.Key, g => g.ToList().Cast<IUsage>().ToList());
        }

        /// <summary>
        /// A known ID returns the stored list itself, so edits to it show up in later calls. An
        /// unknown ID gets a fresh empty list that is not kept.
        /// </summary>
        internal List<IUsage> Get(int featureId)
        {
            List<IUsage> result;
            if (_usageDictionary.ContainsKey(featureId))
            {
                result = _usageDictionary[featureId];
            }
            else
            {
                result = new List<IUsage>();
            }
            return result;
        }
    }
}
