using System;
using System.Runtime.Caching;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Cache
{
    public sealed partial class UserHeaderCache
    {
        /// <summary>
        /// Without a loader the cache only reads and removes; without an expiration entries slide for ten minutes.
        /// </summary>
        internal UserHeaderCache(MemoryCache cache, Func<string, UserHeader> getByUserName, TimeSpan? slidingExpiration)
            : base(cache, slidingExpiration ?? DefaultSlidingExpiration, getByUserName)
        {
        }
    }
}
