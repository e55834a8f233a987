/*
 * Repository for GroupHeader entities keyed by nullable integer ID, adding a lookup of many groups
 * by ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed class GroupHeaderRepository : RepositoryBase<GroupHeader, int?>
    {
        public GroupHeaderRepository(string customerName, NHibernate.ISession session = null)
            : base(customerName, group => group.ID, session)
        {
        }

        internal IList<GroupHeader> GetByIDs(IEnumerable<int> groupIds)
        {
            if (groupIds == null)
            {
                throw new ArgumentNullException(nameof(groupIds));
            }
            // The IDs are collapsed into a set before filtering, so duplicates in the input do not
            // matter.
            var groupIDSet = groupIds.ToHashSet();
            return GetAllInternal(group => groupIDSet.Contains(group.ID.Value));
        }
    }
}
