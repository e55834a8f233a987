/*
 * Manages router groups in a customer database. Most methods work inside a session the caller
 * supplies, which leaves transactions and commits to the caller. The parameterless GetAll and the
 * three-argument GetByIds open their own session from CustomerName and close it before returning.
 */
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain.Router;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.DAL.Repositories.Router
{
    public class RouterGroupsRepository : RouterBaseRepository
    {
        public RouterGroupsRepository(string customerName) : base(customerName)
        {

        }
        /// <summary>
        /// Returns the identifier that Save assigns, or -1 without saving when another group with a
        /// different ID already has this name.
        /// </summary>
        public int Add(ISession session, RouterGroup routerGroup)
        {
            int res = -1;

            if (!CheckIfOtherGroupWithSameNameExists(session, routerGroup.Name, routerGroup.ID))
            {
                res = (int)session.Save(routerGroup);
            }

            return res;
        }

        public bool CheckIfOtherGroupWithSameNameExists(ISession session, string groupName, int groupID)
        {
            // SingleOrDefault throws, rather than returning true, if more than one other group
            // shares the name.
            return session.QueryOver<RouterGroup>()
                .Where(g => g.Name == groupName && g.ID != groupID)
                .SingleOrDefault() != null;
        }

        public void Update(ISession session, RouterGroup routerGroup)
        {
            session.Update(routerGroup);
        }

        public void Delete(ISession session, RouterGroup routerGroup)
        {
            session.Delete(routerGroup);
        }

        internal IList<RouterGroup> GetAll(ISession session)
        {
            return session.QueryOver<RouterGroup>().List();
        }

        internal IList<RouterGroup> GetAll()
        {
            IList<RouterGroup> res = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                res = GetAll(session);
            }
            return res;
        }

        internal IList<RouterGroup> GetByIds(ISession session, IList<int> groupIds, bool includeRouters, bool includeInstructions)
        {
            IList<RouterGroup> res = null;

            var q = session.QueryOver<RouterGroup>();

            // A null or empty groupIds list applies no ID filter, so every group is returned.
            if (groupIds != null && groupIds.Count > 0)
            {
                q.WhereRestrictionOn(g => g.ID)
                .IsIn(groupIds.ToArray());
            }

            res = q.List();
            if (res != null && res.Count > 0 && (includeRouters | includeInstructions))
            {
                foreach (RouterGroup group in res)
                {
                    if (includeRouters)
                    {
                        // Forces the lazy collections to load now, so they can still be read after
                        // the session that loaded them closes, as happens in the overload below.
                        NHibernate.NHibernateUtil.Initialize(group.Routers);
                    }
                    if (includeInstructions)
                    {
                        NHibernate.NHibernateUtil.Initialize(group.Instructions);
                    }
                }
            }

            return res;
        }

        internal IList<RouterGroup> GetByIds(IList<int> groupIds, bool includeRouters, bool includeInstructions)
        {
            IList<RouterGroup> res = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                res = GetByIds(session, groupIds, includeRouters, includeInstructions);
            }
            return res;
        }
    }
}
