/*
 * Adapts a System.Runtime.Caching.MemoryCache to IBravaTiaCacheManager, passing keys straight
 * through and turning the expiration policy enum into a CacheItemPolicy when items are added.
 */
using log4net;
using BravaTia.Server.DAL.ACL.Domain;
using System;
using System.Runtime.Caching;

namespace BravaTia.Server.DAL.Cache
{
    internal class MSMemoryCacheManager : IBravaTiaCacheManager
    {
        private MemoryCache _cache;

        public MSMemoryCacheManager(MemoryCache cache)
        {
            _cache = cache;
        }

        public bool Exists(string key)
        {
            return _cache.Contains(key);
        }

        public T Get<T>(string key)
        {
            // A missing key yields null, which casts for reference and nullable types but throws
            // for other value types.
            return (T)_cache.Get(key);
        }

        public void Remove(string key)
        {
            _cache.Remove(key);
        }

        public void Add(string key, object data, CacheExpirationPolicy expirationPolicy, TimeSpan duration, string domainName = null)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            CacheItemPolicy cacheItemPolicy = new CacheItemPolicy();
            // Absolute sets a fixed deadline from local time; Sliding restarts on each access; any
            // other value leaves an item that never expires by time.
            switch (expirationPolicy)
            {
                case CacheExpirationPolicy.Absolute:
                    cacheItemPolicy.AbsoluteExpiration = DateTime.Now.Add(duration);
                    break;
                case CacheExpirationPolicy.Sliding:
                    cacheItemPolicy.SlidingExpiration = duration;
                    break;
            }

            // MemoryCache.Add keeps an existing entry with the same key and drops the new data.
            _cache.Add(new CacheItem(key, data), cacheItemPolicy);
        }
    }
}
