/*
 * Specializes the entity cache for user headers: entries are keyed by user name, lower-cased under
 * invariant rules and prefixed with the users table name, so lookups ignore letter case. The
 * factory methods supply a UserHeaderRepository's GetByUserName as the loader, so Get reads
 * through to the repository on a miss. The overloads differ in whether they start from a session,
 * a CustomerMapper or a ready MemoryCache. BatchLoad counts the names already cached and fetches
 * the rest with one repository call, adding each result.
 */
using System;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Shared.Public;
using Tables = BravaTia.Server.DAL.Tables;

namespace BravaTia.Server.DAL.Cache
{
    public sealed partial class UserHeaderCache : EntitiesCache<UserHeader>
    {
        private static TimeSpan DefaultSlidingExpiration { get; } = new TimeSpan(0, 10, 0);

        protected override string EntityName { get; } = Tables.JALDEREN_USERS;

        public bool Remove(IUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            var key = GetEntityKeyInternal(user);
            // Goes through the base class, so the name is lower-cased and prefixed the same way as
            // when it was stored.
            return RemoveByEntityKey(key);
        }

        public bool Remove(string username)
        {
            return RemoveByEntityKey(username);
        }

        protected override string GetEntityKey(UserHeader userHeader)
        {
            return GetEntityKeyInternal(userHeader);
        }

        protected override string TransformEntityKey(string entityKey)
        {
            // Example: "Alice" and "ALICE" both become "alice", so either spelling finds the same
            // entry.
            return entityKey.ToLowerInvariant();
        }

        public static UserHeaderCache Create(ISession session, string customerName, TimeSpan? slidingExpiration = null)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            var cache = CustomerMapper.Map[customerName].Cache;
            var repository = new UserHeaderRepository(customerName, session);

            return new UserHeaderCache(cache, repository.GetByUserName, slidingExpiration);
        }

        internal static UserHeaderCache Create(
            CustomerMapper customerMapper,
            UserHeaderRepository repository = null,
            TimeSpan? slidingExpiration = null)
        {
            if (customerMapper == null)
            {
                throw new ArgumentNullException(nameof(customerMapper));
            }

            // Without a repository, one is built from the mapper's customer name alone.
            repository = repository ?? new UserHeaderRepository(customerMapper.CustomerName);
            return Create(customerMapper.Cache, repository, slidingExpiration);
        }

        public static UserHeaderCache Create(
            System.Runtime.Caching.MemoryCache cache,
            UserHeaderRepository repository,
            TimeSpan? slidingExpiration = null)
        {
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }

            return new UserHeaderCache(cache, repository.GetByUserName, slidingExpiration);
        }

        private static string GetEntityKeyInternal(IUser userHeader)
        {
            if (userHeader == null)
            {
                throw new ArgumentNullException(nameof(userHeader));
            }

            return userHeader.UserName;
        }

        /// <summary>
        /// Returns (already cached, newly loaded). For example, with users a, b and c where only b
        /// is cached, the first value is 1, and a and c are requested in one batch, giving 2 if the
        /// repository returns both.
        /// </summary>
        public (int, int) BatchLoad(string customerName, System.Collections.Generic.List<string> users)
        {
            var newUsers = new System.Collections.Generic.List<string>();
            var count = 0;
            foreach (var user in users)
            {
                // GetOrNull never calls the loader, so misses are collected here instead of being
                // loaded one at a time.
                if (GetOrNull(user) == null)
                {
                    newUsers.Add(user);
                }
                else
                {
                    count++;
                }
            }

            var loaded = 0;

            if (newUsers.Count > 0)
            {
                var rep = new UserHeaderRepository(customerName);
                var batch = rep.GetUsersBatch(newUsers);
                foreach (var item in batch)
                {
                    // Add leaves any entry already cached in place, for example one added by
                    // another thread since the check, yet loaded still counts it.
                    Add((UserHeader) item);
                    loaded++;
                }
            }

            return (count, loaded);
        }
    }
}
