/*
 * Implements ICache with no effect. Adds are discarded, reads return default(T), sizes are zero,
 * the key list is empty, and remove and reset report success. CacheManager selects this class when
 * the ICacheInstance setting is NullCache, so callers keep their cache calls while nothing is
 * stored.
 */
using Microsoft.SharePoint.Client.Utilities;
using DordeVio.Managers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;
using System.Net.Http;

namespace DordeVio.Caching
{
    public class NullCache : ICache
    {
        /// <summary>
        /// Stored by the constructor but not read by any member here.
        /// </summary>
        readonly string _keyPrefix;

        public NullCache(string cacheKeyPrefix)
        {
            _keyPrefix = cacheKeyPrefix;
        }

        public void AddToCache<T>(string sKey, T value, CacheDuration cacheDuration = CacheDuration.Medium)
        {
        }

        public void AddOrUpdateCache<T>(string sKey, T value, CacheDuration cacheDuration = CacheDuration.Medium)
        {
        }

        public void ForceAddToCache<T>(string sKey, T value, CacheDuration cacheDuration = CacheDuration.VeryShort)
        {
        }

        public void ForceAddOrUpdateCache<T>(string sKey, T value, CacheDuration cacheDuration = CacheDuration.VeryShort)
        {
        }

        public T GetFromCache<T>(string sKey)
        {
            // Callers that treat default as a miss will reload every time; this is null for
            // reference types and 0 for int.
            return default(T);
        }

        public void AddToUserCache<T>(HttpRequestMessage request, string sKey, T value, CacheDuration cacheDuration = CacheDuration.Medium)
        {

        }

        public T GetFromUserCache<T>(HttpRequestMessage request, string sKey)
        {
            return default(T);
        }

        public bool ResetCache(ILogger logger)
        {
            // Reports success so callers behave as after a normal MemoryCache reset.
            return true;
        }

        public bool RemoveFromCache(string key)
        {
            return true;
        }

        public void UpdateExpirationTime<T>(string key, CacheDuration cacheDuration)
        {

        }

        public long GetCacheSize()
        {
            return 0;
        }

        public int GetCacheSize(string key)
        {
            return 0;
        }

        public List<string> GetCacheKeys()
        {
            return new List<string>();
        }

        public bool RemoveFromCache(ILogger logger, string key, bool markToBeRemoved)
        {
            return true;
        }
    }
}
