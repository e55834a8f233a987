/*
 * Base for per-entity caches that store domain objects in a shared MemoryCache under keys of the
 * form EntityName.key. A subclass supplies the entity name and how to derive a key from an entity,
 * and may transform keys, for example to lower case. Every lookup, add and remove goes through
 * CreateCacheKey, so an entity always maps to one entry. When a loader delegate is given, Get
 * reads through to it on a miss and caches the result with a sliding expiration; without one, Get
 * only reports what is already cached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace BravaTia.Server.DAL.Cache
{
    public abstract class EntitiesCache<TEntity> where TEntity : class
    {
        /// <summary>
        /// Shared with other caches, which is why every key carries the EntityName prefix.
        /// </summary>
        private MemoryCache Cache { get; }

        private TimeSpan SlidingExpiration { get; }

        private Func<string, TEntity> GetByEntityKey { get; }

        protected abstract string EntityName { get; }

        protected EntitiesCache(MemoryCache cache, TimeSpan slidingExpiration, Func<string, TEntity> getByEntityKey)
        {
            Cache = cache ?? throw new ArgumentNullException(nameof(cache));
            SlidingExpiration = slidingExpiration;
            // May be null; Get then never loads anything and only returns cached entries.
            GetByEntityKey = getByEntityKey;
        }

        /// <summary>
        /// The argument is an entity key that passes through TransformEntityKey, so with a
        /// lower-casing subclass Get("Bob") and Get("bob") hit the same entry.
        /// </summary>
        public TEntity Get(string username)
        {
            return GetByEntityKey == null
                ? GetOrNull(username)
                : GetOrAdd(username, GetByEntityKey);
        }

        public void Update(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // Update only refreshes an entity that was already cached; if nothing was removed it
            // is not added, so Update never creates new entries.
            var removed = Remove(entity);
            if (removed)
            {
                Add(entity);
            }
        }

        public bool Remove(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            var key = CreateCacheKey(entity);
            // MemoryCache.Remove returns the removed value, so a non-null result means the entry
            // existed.
            return Cache.Remove(key) != null;
        }

        protected bool RemoveByEntityKey(string entityKey)
        {
            if (entityKey == null)
            {
                throw new ArgumentNullException(nameof(entityKey));
            }

            var key = CreateCacheKey(entityKey);
            return Cache.Remove(key) != null;
        }

        protected abstract string GetEntityKey(TEntity entity);

        protected virtual string TransformEntityKey(string entityKey)
        {
            return entityKey;
        }

        protected virtual string CreateCacheKey(string entityKey)
        {
            var transformedEntityKey = TransformEntityKey(entityKey);
            // Example: with EntityName "Users" and a lower-casing transform, key "Bob" becomes
            // "Users.bob".
            return $"{EntityName}.{transformedEntityKey}";
        }

        private string CreateCacheKey(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            var entityKey = GetEntityKey(entity);
            return CreateCacheKey(entityKey);
        }

        protected TEntity GetOrNull(string entityKey)
        {
            if (entityKey == null)
            {
                throw new ArgumentNullException(nameof(entityKey));
            }

            var key = CreateCacheKey(entityKey);
            // The as cast yields null both for a missing entry and for a value of another type
            // stored under that key.
            return Cache.GetCacheItem(key)?.Value as TEntity;
        }

        /// <summary>
        /// Removes all items of this entity type from the cache.
        /// </summary>
        public void RemoveAll()
        {
            // Only keys carrying this EntityName prefix are removed; other entity types keep theirs.
            var prefix = $"{EntityName}.";
            var keys = new List<string>();
            // Matching keys are gathered into a list before any removal, so removal runs over a
            // fixed set.
            foreach (var item in Cache)
            {
                if (item.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    keys.Add(item.Key);
                }
            }

            foreach (var key in keys)
            {
                Cache.Remove(key);
            }
        }

        /// <param name="readEntity">Reads the entity if not found.</param>
        protected TEntity GetOrAdd(string entityKey, Func<string, TEntity> readEntity)
        {
            if (readEntity == null)
            {
                throw new ArgumentNullException(nameof(readEntity));
            }

            var entity = GetOrNull(entityKey);
            if (entity == null)
            {
                // A loader that returns null leaves nothing cached, so the next call for that key
                // runs the loader again.
                entity = readEntity(entityKey);
                if (entity != null)
                {
                    Add(entity);
                }
            }

            return entity;
        }

        protected bool Add(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            var key = CreateCacheKey(entity);
            // MemoryCache.Add keeps any existing entry and returns false when the key is already
            // present.
            return Cache.Add(key, entity, CreateCachePolicy(entity));
        }

        protected virtual CacheItemPolicy CreateCachePolicy(TEntity entity)
        {
            // The sliding window restarts on each access, so an entry lives until it goes unread
            // for SlidingExpiration. Subclasses can override this to vary the policy per entity.
            return new CacheItemPolicy
            {
                SlidingExpiration = SlidingExpiration
            };
        }
    }
}
