using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Utils
{
    /// <summary>
    /// Result of comparing stored items with newly reported ones.
    /// </summary>
    public class CompareListResult<TOld, TNew>
    {
        /// <summary>Stored items that have no match among the new ones.</summary>
        public List<TOld> Obsolete { get; set; } = new List<TOld>();

        /// <summary>New items that have no match among the stored ones.</summary>
        public List<TNew> New { get; set; } = new List<TNew>();

        /// <summary>Each stored item with its first matching new item.</summary>
        public List<System.Tuple<TOld, TNew>> Exist { get; set; } = new List<System.Tuple<TOld, TNew>>();

        /// <summary>True when any of the three lists holds an item.</summary>
        public bool Any => Obsolete.Count > 0 || New.Count > 0 || Exist.Count > 0;
    }

    public class ListCompareHelper
    {
        public CompareListResult<TOld, TNew> CompareLists<TOld, TNew, TKey>(IEnumerable<TOld> oldList, IEnumerable<TNew> newList, IEqualityComparer<TKey> comparer)
            where TOld : TKey
            where TNew : TKey
        {
            var result = new CompareListResult<TOld, TNew>();
            List<TOld> oldItems = oldList?.ToList() ?? new List<TOld>();
            List<TNew> newItems = newList?.ToList() ?? new List<TNew>();
            foreach (TOld oldItem in oldItems)
            {
                int index = newItems.FindIndex(n => comparer.Equals(oldItem, n));
                if (index < 0)
                    result.Obsolete.Add(oldItem);
                else
                    result.Exist.Add(System.Tuple.Create(oldItem, newItems[index]));
            }
            result.New.AddRange(newItems.Where(n => !oldItems.Any(o => comparer.Equals(o, n))));
            return result;
        }
    }
}
