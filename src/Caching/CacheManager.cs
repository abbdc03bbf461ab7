/*
 * Lazily picks one ICache implementation on first read of Instance and returns that same object on
 * later reads. The choice comes from the ICacheInstance app setting, matched without regard to
 * case; a blank or unrecognised value falls back to the memory cache.
 */
using System;
using System.Web.Configuration;

namespace DordeVio.Caching
{
    public class CacheManager
    {
        static ICache instance;

        private CacheManager()
        {
        }

        public static ICache Instance
        {
            get
            {
                if (instance == null)
                {
                    // Every cache built here gets the prefix DordeVio_, which MemoryCache puts in
                    // front of each key it stores.
                    string cacheKeyPrefix = string.Format("{0}_", "DordeVio");

                    string cacheName = "MemoryCache";
                    string settingValue = WebConfigurationManager.AppSettings.Get("ICacheInstance");

                    if (!string.IsNullOrWhiteSpace(settingValue))
                        cacheName = settingValue;

                    if (cacheName.Equals("MemoryCache", StringComparison.OrdinalIgnoreCase))
                        instance = new MemoryCache(cacheKeyPrefix);
                    else if (cacheName.Equals("NullCache", StringComparison.OrdinalIgnoreCase))
                        instance = new NullCache(cacheKeyPrefix);

                    if (instance == null)
                        instance = new MemoryCache(cacheKeyPrefix);
                }

                return instance;
            }
        }
    }
}
