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
                    string CacheKeyPrefix = string.Format("{0}_", "DordeVio");

                    string cacheName = "MemoryCache";
                    string settingValue = WebConfigurationManager.AppSettings.Get("ICacheInstance");

                    if (!string.IsNullOrWhiteSpace(settingValue))
                        cacheName = settingValue;

                    if (cacheName.Equals("MemoryCache", StringComparison.OrdinalIgnoreCase))
                        instance = new MemoryCache(CacheKeyPrefix);
                    else if (cacheName.Equals("NullCache", StringComparison.OrdinalIgnoreCase))
                        instance = new NullCache(CacheKeyPrefix);

                    if (instance == null)
                        instance = new MemoryCache(CacheKeyPrefix);
                }

                return instance;
            }
        }
    }
}
