/*
 * Stores values in the ASP.NET HttpRuntime cache under keys made of the constructor's prefix plus
 * the lowercased caller key, with a sliding expiry whose minutes come from the CacheDuration
 * value. The public add methods pass through two private helpers. These helpers skip the None
 * duration, null values and empty keys, and check the module's EnableServerSideCache setting
 * unless a Force variant bypasses it. The user-cache methods first derive a per-session key and
 * then take the ordinary add and get paths. Reset, size, key listing and expiry updates only see
 * entries whose full key starts with the prefix, so other entries in the shared HttpRuntime cache
 * are left alone.
 */
using DordeVio.Managers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Net.Http;
using DordeVio.MeldeviaServices;

namespace DordeVio.Caching
{
    public class MemoryCache : ICache
    {
        /// <summary>
        /// Marks this instance's entries in the process-wide cache. getFullKey adds it and
        /// getAllCacheKeys filters on it.
        /// </summary>
        readonly string _keyPrefix;

        public MemoryCache(string cacheKeyPrefix)
        {
            _keyPrefix = cacheKeyPrefix;
        }

        /// <summary>
        /// HttpRuntime.Cache.Add leaves an existing entry in place, so repeated calls keep the
        /// first value and its expiry.
        /// </summary>
        public void AddToCache<T>(string sKey, T value, CacheDuration cacheDuration = CacheDuration.Medium)
        {
            addToCache<T>(sKey, value, cacheDuration, false);
        }

        /// <summary>
        /// Replaces an existing entry and restarts its sliding expiry, or adds the entry if it is
        /// absent.
        /// </summary>
        public void AddOrUpdateCache<T>(string sKey, T value, CacheDuration cacheDuration = CacheDuration.Medium)
        {
            addOrUpdateCache<T>(sKey, value, cacheDuration, false);
        }

        /// <summary>
        /// The Force variants skip the EnableServerSideCache check and default to VeryShort rather
        /// than Medium.
        /// </summary>
        public void ForceAddToCache<T>(string sKey, T value, CacheDuration cacheDuration = CacheDuration.VeryShort)
        {
            addToCache<T>(sKey, value, cacheDuration, true);
        }

        public void ForceAddOrUpdateCache<T>(string sKey, T value, CacheDuration cacheDuration = CacheDuration.VeryShort)
        {
            addOrUpdateCache<T>(sKey, value, cacheDuration, true);
        }

        public T GetFromCache<T>(string sKey)
        {
            string cacheKey = getFullKey(sKey);

            T value = default(T);

            if (HttpRuntime.Cache[cacheKey] != null)
            {
                // An entry stored under another type makes this cast throw instead of returning
                // default.
                value = (T)HttpRuntime.Cache[cacheKey];
            }

            return value;
        }

        public void AddToUserCache<T>(HttpRequestMessage request, string sKey, T value, CacheDuration cacheDuration = CacheDuration.Medium)
        {
            // An empty result means the session id or the key is missing, and the value is then
            // dropped without notice.
            sKey = getUserCacheKey(request, sKey);

            if (!string.IsNullOrEmpty(sKey))
                AddToCache<T>(sKey, value, cacheDuration);
        }

        public T GetFromUserCache<T>(HttpRequestMessage request, string sKey)
        {
            sKey = getUserCacheKey(request, sKey);

            if (!string.IsNullOrEmpty(sKey))
                return GetFromCache<T>(sKey);
            else
                return default(T);
        }

        /// <summary>
        /// The full keys are gathered into a list first, so removal does not run while the cache
        /// itself is being enumerated. If a removal throws, the error is logged, false is returned
        /// and the remaining entries stay.
        /// </summary>
        public bool ResetCache(ILogger logger)
        {
            try
            {
                foreach (string cacheKey in getAllCacheKeys())
                {
                    HttpRuntime.Cache.Remove(cacheKey);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Could not reset cache!", ex);
                return false;
            }

            return true;
        }

        public bool RemoveFromCache(string key)
        {
            try
            {
                // getFullKey leaves keys that already have the prefix unchanged, so both short and
                // full keys work here.
                HttpRuntime.Cache.Remove(getFullKey(key));
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes and re-adds each entry whose unprefixed key starts with keyPrefix, giving it the
        /// new sliding duration. Stored keys are lowercased and IndexOf is case-sensitive.
        /// Re-adding goes through AddToCache, so with caching disabled or a None duration the entry
        /// is removed and not restored. Errors are swallowed part way through the loop.
        /// </summary>
        public void UpdateExpirationTime<T>(string keyPrefix, CacheDuration cacheDuration)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(keyPrefix))
                    return;

                foreach (string key in getAllCacheKeys(true))
                {
                    if (key.IndexOf(keyPrefix) == 0)
                    {
                        T value = GetFromCache<T>(key);

                        RemoveFromCache(key);
                        AddToCache<T>(key, value, cacheDuration);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sums the per-entry sizes of the prefixed entries; passing full keys works because
        /// getFullKey does not prefix them again.
        /// </summary>
        public long GetCacheSize()
        {
            long cacheSize = 0;

            try
            {
                foreach (string cacheKey in getAllCacheKeys())
                {
                    cacheSize += GetCacheSize(cacheKey);
                }
            }
            catch
            {
            }

            return cacheSize;
        }

        /// <summary>
        /// Measures the UTF-8 byte length of the value's JSON, not its memory use. For example,
        /// {"a":1} counts as 7. Returns 0 when the entry is missing or serialization throws.
        /// </summary>
        public int GetCacheSize(string key)
        {
            int cacheSize = 0;

            try
            {
                key = getFullKey(key);

                object cacheValue = HttpRuntime.Cache[key];
                if (cacheValue != null)
                {
                    string serializedItem = JsonConvert.SerializeObject(cacheValue);
                    cacheSize = Encoding.UTF8.GetBytes(serializedItem).Length;
                }
            }
            catch
            {
            }

            return cacheSize;
        }

        /// <summary>
        /// The keys come back without the prefix, and the get and remove methods add it again.
        /// </summary>
        public List<string> GetCacheKeys()
        {
            return getAllCacheKeys(true);
        }

        /// <summary>
        /// The local entry is removed first, and the full key is then recorded with the settings
        /// manager only when asked and when server-side caching is enabled. If recording fails, the
        /// call logs and returns false although the local entry is already gone.
        /// </summary>
        public bool RemoveFromCache(ILogger logger, string key, bool markToBeRemoved)
        {
            try
            {
                key = getFullKey(key);

                HttpRuntime.Cache.Remove(key);

                if (markToBeRemoved && isCacheEnabled())
                {
                    WcmStarterSettingsManager stgMng = new WcmStarterSettingsManager();
                    stgMng.AddCacheKeyToBeRemoved(key);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Could not remove the key {key}!", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies matching keys into a new list, so callers can remove entries while looping over
        /// it. Replace strips every occurrence of the prefix, not only the leading one.
        /// </summary>
        List<string> getAllCacheKeys(bool removePrefix = false)
        {
            List<string> keys = new List<string>();

            var enumerator = HttpRuntime.Cache.GetEnumerator();

            while (enumerator.MoveNext())
            {
                string key = (string)enumerator.Key;
                if (key.StartsWith(_keyPrefix))
                {
                    if (removePrefix)
                        key = key.Replace(_keyPrefix, "");

                    keys.Add(key);
                }
            }

            return keys;
        }

        /// <summary>
        /// Reads the module setting on every call and treats caching as enabled when reading it
        /// throws.
        /// </summary>
        bool isCacheEnabled()
        {
            bool enableCache = true;
            try
            {
                WcmStarterSettingsManager stgMng = new WcmStarterSettingsManager();
                enableCache = stgMng.GetModuleSettingsObject("DordeVio").EnableServerSideCache;
            }
            catch { }

            return enableCache;
        }

        /// <summary>
        /// (int)cacheDuration is used as minutes of sliding expiration, so the enum's numeric
        /// values set the lifetime.
        /// </summary>
        void addToCache<T>(string sKey, T value, CacheDuration cacheDuration, bool addRegardlessOfSettings)
        {
            if (cacheDuration == CacheDuration.None)
                return;

            bool enableCache = true;

            if (!addRegardlessOfSettings)
                enableCache = isCacheEnabled();

            if (enableCache && !string.IsNullOrEmpty(sKey) && value != null)
            {
                string cacheKey = getFullKey(sKey);

                // AboveNormal priority makes these entries less likely than normal ones to be
                // evicted under memory pressure.
                HttpRuntime.Cache.Add(cacheKey,
                                    value,
                                    null,
                                    System.Web.Caching.Cache.NoAbsoluteExpiration,
                                    TimeSpan.FromMinutes((int)cacheDuration),
                                    System.Web.Caching.CacheItemPriority.AboveNormal,
                                    null);
            }
        }

        void addOrUpdateCache<T>(string sKey, T value, CacheDuration cacheDuration, bool addRegardlessOfSettings)
        {
            if (cacheDuration == CacheDuration.None)
                return;

            bool enableCache = true;

            if (!addRegardlessOfSettings)
                enableCache = isCacheEnabled();

            if (enableCache && !string.IsNullOrEmpty(sKey) && value != null)
            {
                string cacheKey = getFullKey(sKey);

                // Insert overwrites the existing entry; Add is used when there is none.
                if (HttpRuntime.Cache[cacheKey] != null)
                {
                    HttpRuntime.Cache.Insert(cacheKey, value, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes((int)cacheDuration), System.Web.Caching.CacheItemPriority.AboveNormal, null);
                }
                else
                {
                    HttpRuntime.Cache.Add(cacheKey,
                                    value,
                                    null,
                                    System.Web.Caching.Cache.NoAbsoluteExpiration,
                                    TimeSpan.FromMinutes((int)cacheDuration),
                                    System.Web.Caching.CacheItemPriority.AboveNormal,
                                    null);
                }
            }
        }

        string getUserCacheKey(HttpRequestMessage request, string sKey)
        {
            string cacheKey = "";
            string sessionId = Utils.GetSessionId(request);
            if (!string.IsNullOrWhiteSpace(sessionId) && !string.IsNullOrWhiteSpace(sKey))
            {
                // For example, sKey "Menu" and session "AbC" give userCache:MenuAbC, which
                // getFullKey later turns into DordeVio_usercache:menuabc.
                cacheKey = $"userCache:{sKey}{sessionId}";
            }

            return cacheKey;
        }

        /// <summary>
        /// Keys that already carry the prefix pass through, so the method can be applied twice, as
        /// when enumerated keys are fed back in. Other keys are lowercased, which makes lookups
        /// case-insensitive. A null key throws here.
        /// </summary>
        string getFullKey(string key)
        {
            if (key.StartsWith(_keyPrefix))
                return key;
            else
                return $"{_keyPrefix}{key.ToLower()}";
        }
    }
}
