/*
 * Presents a working usage list as an IList<IUsage>, while also removing entries from a shared set
 * of LicenseInUseHS. Reads, Add, Insert, Clear and the indexer setter act only on the working
 * list. Remove and RemoveAt also remove the item from the set, so both collections are passed in
 * and shared with the caller.
 */
using BravaTia.Server.DAL.Domain;
using System;
using System.Collections;
using System.Collections.Generic;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    class DualRefUsageList: IList<IUsage>
    {
        IList<IUsage> _workingList;
        HashSet<LicenseInUseHS> _flatList;
        public DualRefUsageList(IList<IUsage> workingList, HashSet<LicenseInUseHS> flatList)
        {
            _workingList = workingList;
            _flatList = flatList;
        }

        public int IndexOf(IUsage item)
        {
            return _workingList.IndexOf(item);
        }

        public void Insert(int index, IUsage item)
        {
            _workingList.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            // The item is read before removal, so the same object can be removed from the set
            // afterwards. Casting it to LicenseInUseHS throws if it is another IUsage type.
            IUsage usg = this[index];
            _workingList.RemoveAt(index);
            _flatList.Remove((LicenseInUseHS)usg);
        }

        public IUsage this[int index]
        {
            get
            {
                return _workingList[index];
            }
            set
            {
                _workingList[index] = value;
            }
        }

        public void Add(IUsage item)
        {
            _workingList.Add(item);
        }

        public void Clear()
        {
            _workingList.Clear();
        }

        public bool Contains(IUsage item)
        {
            return _workingList.Contains(item);
        }

        public void CopyTo(IUsage[] array, int arrayIndex)
        {
            _workingList.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get
            {
                return _workingList.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return _workingList.IsReadOnly;
            }
        }

        public bool Remove(IUsage item)
        {
            // Short-circuit evaluation means the set is touched only when the working list
            // actually held the item. The method returns true only if both removals succeed.
            return _workingList.Remove(item) && _flatList.Remove((LicenseInUseHS)item);
        }

        public IEnumerator<IUsage> GetEnumerator()
        {
            return _workingList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _workingList.GetEnumerator();
        }
    }
}
