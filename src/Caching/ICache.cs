using System.Collections.Generic;
using System.Net.Http;
using DordeVio;

namespace DordeVio.Caching
{
    /// <summary>
    /// The cache duration.
    /// </summary>
    public enum CacheDuration
    {
        /// <summary>
        /// Cache long - 24 hrs
        /// </summary>
        VeryLong = 1440,

        /// <summary>
        /// Gets cache duration long, 60 mins.
        /// </summary>
        Long = 60,

        /// <summary>
        /// Gets cache duration medium, 30 mins.
        /// </summary>
        Medium = 30,

        /// <summary>
        /// Gets cache duration short, 15 mins.
        /// </summary>
        Short = 15,

        /// <summary>
        /// Cache for MediumShort - 5 minutes (used for collections to still allow mutiple requests within cache time)
        /// </summary>
        MediumShort = 5,

        /// <summary>
        /// Cache for Very short - 1 minutes (used for collections to still allow mutiple requests within cache time)
        /// </summary>
        VeryShort = 1,
        
        /// <summary>
        /// Gets cache duration none. 
        /// </summary>
        None = 0
    }

    /// <summary>
    /// Application-wide cache, plus a per-user area keyed through the request. Durations are
    /// CacheDuration values, read as minutes per the enum's own notes.
    /// </summary>
    public interface ICache
    {
        /// <summary>
        /// Add to Cache, taking out an Application Wide Lock as Required. Won't overwrite an object already in Cache.
        /// </summary>
        /// <typeparam name="T">The type.</typeparam>
        /// <param name="sKey">The s Key.</param>
        /// <param name="value">The value.</param>
        /// <param name="cacheDuration">The cache duration</param>
        void AddToCache<T>(string sKey, T value, CacheDuration cacheDuration = CacheDuration.Medium);

        /// <summary>
        /// Add to Cache, taking out an Application Wide Lock as Required
        /// </summary>
        /// <typeparam name="T">The type.</typeparam>
        /// <param name="sKey">The s Key.</param>
        /// <param name="value">The value.</param>
        /// <param name="cacheDuration">The cache duration</param>
        void AddOrUpdateCache<T>(string sKey, T value, CacheDuration cacheDuration = CacheDuration.Medium);

        /// <summary>
        /// Add to Cache, taking out an Application Wide Lock as Required. Forced Locking means any other requests will wait until new value has been added to Cache
        /// Use Forced Locking where there could be many simulataneous requests for what is an expensive query
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sKey"></param>
        /// <param name="value"></param>
        /// <param name="cacheDuration"></param>
        void ForceAddToCache<T>(string sKey, T value, CacheDuration cacheDuration = CacheDuration.VeryShort);

        
        /// <summary>
        /// Update to Cache, taking out a Lock as Required. Forced Locking means any other requests will wait until new value has been added to Cache
        /// Use Forced Locking where there could be many simulataneous requests for what is an expensive query
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sKey"></param>
        /// <param name="value"></param>
        /// <param name="cacheDuration"></param>
        void ForceAddOrUpdateCache<T>(string sKey, T value, CacheDuration cacheDuration = CacheDuration.VeryShort);

        /// <summary>
        /// Retrieves an Object from Cache, returns default value if not found. Uses ReadLock where required (no need to implement elsewhere to retrieve
        /// </summary>
        /// <typeparam name="T">Type of object</typeparam>
        /// <param name="sKey">The s key.</param>
        /// <returns>The cached Value</returns>
        T GetFromCache<T>(string sKey);

        /// <summary>
        /// Per-user entries take the request so the user can be told apart; the same key under two
        /// users holds two values.
        /// </summary>
        void AddToUserCache<T>(HttpRequestMessage request, string sKey, T value, CacheDuration cacheDuration = CacheDuration.Medium);
        /// <summary>
        /// Returns whatever the implementation yields for a miss under this user and key.
        /// </summary>
        T GetFromUserCache<T>(HttpRequestMessage request, string sKey);

        /// <summary>
        /// Resets Connections to List SCHEMA Level, then Clears Several Generic Individual ECOM LIST Level objects from Cache as they used to be set before Cache Refactoring Changes were Made - Keeps in Line with Original FrontEnd Code
        /// </summary>
        /// <returns></returns>
        bool ResetCache(ILogger logger);

        /// <summary>
        /// Removes From Application Generic Cache By Key Only
        /// </summary>
        bool RemoveFromCache(string key);

        /// <summary>
        /// Updates the duration time for a givven cache key
        /// </summary>
        /// <typeparam name="T">The type.</typeparam>
        /// <param name="key">The key.</param>
        /// <param name="cacheDuration">The cache duration</param>
        void UpdateExpirationTime<T>(string key, CacheDuration cacheDuration);

        /// <summary>
        /// Retrieves Size of an object in cache
        /// </summary>
        /// <returns></returns>
        long GetCacheSize();

        /// <summary>
        /// Size of the single entry under the key, as an int, while the overload without a key
        /// returns a long.
        /// </summary>
        int GetCacheSize(string key);

        /// <summary>
        /// Retrieves a List of Keys or an Empty List
        /// </summary>
        /// <returns></returns>
        List<string> GetCacheKeys();

        /// <summary>
        /// Removes from Cache by Key Only
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="key">The key.</param>
        /// <param name="markToBeRemoved">if set to <c>true</c> mark it to be removed as a priority.</param>
        /// <returns></returns>
        bool RemoveFromCache(ILogger logger, string key, bool markToBeRemoved);
    }
}
