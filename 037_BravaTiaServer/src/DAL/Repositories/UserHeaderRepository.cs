/*
 * Reads UserHeader rows by id, by a set of ids, by user name, and by a list of user names fetched
 * in batches. Each method builds a detached QueryOver and runs it through PerformOperation, which
 * supplies the session. The constructor passes the customer name, the ID selector and an optional
 * session to RepositoryBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using SeltaNo.Shared;
using BravaTia.Shared.Public;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed class UserHeaderRepository : RepositoryBase<UserHeader, int?>
    {
        public UserHeaderRepository(string customerName, ISession session = null) : base(customerName, user => user.ID, session)
        {
        }

        public UserHeader GetById(int userId)
        {
            return GetByIdInternal(userId);
        }

        /// <summary>
        /// All ids are put into a single IN query with no batching, unlike GetUsersBatch.
        /// </summary>
        public IList<UserHeader> GetByIds(IEnumerable<int> userIds)
        {
            if (userIds == null)
            {
                throw new ArgumentNullException(nameof(userIds));
            }

            // The alias stays null; it exists only so the lambdas can name the queried entity.
            UserHeader userAlias = null;

            var criterion =
                Restrictions.In(Projections.Property(() => userAlias.ID), userIds.ToList());

            var query =
                QueryOver.Of(() => userAlias)
                         .Where(criterion);

            return PerformOperation(
                       session =>
                           query.GetExecutableQueryOver(session)
                                .List());
        }

        /// <summary>
        /// Matches the name exactly or ignoring case. SingleOrDefault returns null when nothing
        /// matches and throws when more than one row matches.
        /// </summary>
        public UserHeader GetByUserName(string userName)
        {
            if (userName == null)
            {
                throw new ArgumentNullException(nameof(userName));
            }

            UserHeader userAlias = null;
            var nameProperty = Projections.Property(() => userAlias.UserName);
            var criterion =
                Restrictions.Or(
                    Restrictions.Eq(nameProperty, userName),
                    Restrictions.Eq(nameProperty, userName).IgnoreCase());

            var query =
                QueryOver.Of(() => userAlias)
                         .Where(criterion);

            return PerformOperation(
                       session =>
                           query.GetExecutableQueryOver(session)
                                .SingleOrDefault());
        }

        /// <summary>
        /// Splits the names into IN queries of at most 500 names each. For 1200 names, 1200 / 500 +
        /// 1 gives 3 batches: names 0 to 499, 500 to 999 and 1000 to 1199.
        /// </summary>
        public IList<UserHeader> GetUsersBatch(IEnumerable<string> usersToRetrieveFromDb)
        {
            IList<UserHeader> result = new List<UserHeader>();
            if (usersToRetrieveFromDb == null)
            {
                throw new ArgumentNullException(nameof(usersToRetrieveFromDb));
            }

            //retrieve in batch
            int batchCounter = 0;
            int batchSize = 500;
            // Count is taken once here. The Skip and Take below enumerate the input again on every
            // batch.
            for (int cntBatch = usersToRetrieveFromDb.Count() / batchSize + 1; batchCounter < cntBatch; batchCounter++)
            {
                IEnumerable<string> toBeRetrieved = usersToRetrieveFromDb.Skip(batchCounter * batchSize).Take(batchSize);

                // A fresh alias and query are built for each batch, so each PerformOperation call
                // runs only that batch's names.
                UserHeader userAlias = null;

                var criterion =
                    Restrictions.In(Projections.Property(() => userAlias.UserName), toBeRetrieved.ToList());

                var query =
                    QueryOver.Of(() => userAlias)
                             .Where(criterion);

                result.AddRange(PerformOperation(session => query.GetExecutableQueryOver(session)
                                                  .List()));
            }
            return result;
        }
    }
}
