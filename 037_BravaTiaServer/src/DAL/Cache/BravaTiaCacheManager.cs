/*
 * Cache abstraction with existence check, typed get, removal, and insertion under an absolute or
 * sliding expiration for a given duration, with an optional domain name.
 */
using System;
using System.Web.Caching;


namespace BravaTia.Server.DAL.Cache
{
    public enum CacheExpirationPolicy  
    {
        Absolute , Sliding
    }
    public interface IBravaTiaCacheManager
    {
         bool Exists(string key);
         T Get<T>(string key);
         void Remove(string key);
       
        void Add(string key, object data, CacheExpirationPolicy expirationPolicy, TimeSpan duration, string domainName = null);
    }
}
