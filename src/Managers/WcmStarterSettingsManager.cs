/*
 * Manages module settings and module data stored as JSON files under App_Data/Settings, with a
 * cache in front of both. Settings for every module are named sections of one Settings.json,
 * cached under "Settings_" plus the module name. Other data lives in separate files, cached under
 * "moduledata:" plus the file name. Writes take one of two static locks, syncLock for
 * Settings.json and dataSyncLock for data files, and evict the matching cache entry. Cache keys
 * queued in a module's RemoveFromCache list are evicted, and the list cleared, the next time that
 * module's settings are read.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using DordeVio.Caching;
using DordeVio.Models;
using DordeVio.MeldeviaServices;
using DordeVio.MeldeviaServices.Domain;
using DordeVio.MeldeviaServices.Objects;
using System.Web.Hosting;
using System.IO;
using DordeVio.Domain;
using SP = Microsoft.SharePoint.Client;
using Newtonsoft.Json.Serialization;

namespace DordeVio.Managers
{
    public class WcmStarterSettingsManager
    {
        /// <summary>
        /// Prefix only; the full key appends the module name, for example "Settings_DordeVio" for
        /// the default module.
        /// </summary>
        private readonly string cacheKey = "Settings_";
        /// <summary>
        /// Per-user entries are keyed as this prefix, a colon, then the login name.
        /// </summary>
        private readonly string userCacheKey = "Settings_CurrentUser";

        private readonly ILogger logger = LoggerManager.Instance;
        private readonly ICache caching = CacheManager.Instance;

        /// <summary>
        /// Guards the read-modify-write of Settings.json; it is internal so
        /// AdministrationController can take the same lock for its own section.
        /// </summary>
        internal static readonly Object syncLock = new Object();
        /// <summary>
        /// Guards reads and writes of the separate module data files.
        /// </summary>
        private static readonly Object dataSyncLock = new Object();

        // This is the object to be use from the client
        public AppSettings GetAppSettings(HttpRequestMessage request, string module = DefaultModuleName)
        {
            // Bundles the module's settings, the SharePoint host URL taken from the request, and
            // the current user; CurrrentUser is null when no user can be resolved.
            return new AppSettings()
            {
                ModuleSettings = GetModuleSettings(module),
                SPHostUrl = Utils.GetSPHostUrl(request),
                CurrrentUser = GetMeldeviaUser(request)
            };
        }

        // This is aimed for internal use. Saves in cache if empty. Actual object
        public JToken GetModuleSettings(string module = DefaultModuleName)
        {
            // On a cache miss, the settings are read from file and cached. They are kept VeryShort
            // when EnableServerSideCache is off, and otherwise Medium unless a cache reset was
            // recent. A missing module section gives default ModuleSettings values for these
            // decisions.
            CacheDuration duration = CacheDuration.Medium;
            JToken settings = caching.GetFromCache<JToken>(cacheKey + module);
            if (settings == null)
            {
                settings = getSettingsFromFile(module);

                var settingsObject = getModuleSettingsObject(settings);
                if (!settingsObject.EnableServerSideCache)
                {
                    duration = CacheDuration.VeryShort;
                    caching.ForceAddToCache(cacheKey + module, settings, duration);
                }
                else
                {
                    // The numeric value of duration is used as minutes. If CacheResetAt plus that
                    // many minutes is still in the future, the reset counts as recent, so the
                    // whole cache is reset again and these settings are kept only VeryShort.
                    if (settingsObject.CacheResetAt.AddMinutes((int)duration) > DateTimeOffset.Now)
                    {
                        caching.ResetCache(this.logger);
                        duration = CacheDuration.VeryShort;
                    }
                    caching.ForceAddToCache(cacheKey + module, settings, duration);
                }
            }

            // Runs on cache hits as well, so queued evictions are applied on the next settings
            // read even when the settings came from the cache.
            settings = removeFromCacheAndSaveSettings(settings, module);

            return settings;
        }

        public void AddCacheKeyToBeRemoved(string cacheKey)
        {
            // Goes through GetModuleSettings, so pending evictions are applied first; a key
            // already in the list is neither added nor saved a second time.
            var settings = GetModuleSettingsObject(WcmStarterSettingsManager.DefaultModuleName);
            if (!settings.RemoveFromCache.Contains(cacheKey))
            {
                settings.RemoveFromCache.Add(cacheKey);
                SaveModuleSettings(settings, WcmStarterSettingsManager.DefaultModuleName);
            }
        }

        public bool ResetModuleCache()
        {
            var settings = GetModuleSettingsObject(WcmStarterSettingsManager.DefaultModuleName);
            // Recording the reset time makes later settings cache misses within the Medium window
            // reset the cache again, as GetModuleSettings checks. The queued evictions are dropped
            // because the whole cache is cleared next.
            settings.CacheResetAt = DateTimeOffset.Now;
            settings.RemoveFromCache = new List<string>();
            SaveModuleSettings(settings, WcmStarterSettingsManager.DefaultModuleName);
            return caching.ResetCache(logger);
        }

        public bool SaveModuleSettings(string module, JToken settings)
        {
            bool done = false;

            try
            {
                // The file is created as an empty object if needed, then only this module's
                // section is replaced and the whole file is rewritten.
                lock (syncLock)
                {
                    const string fileUrl = "~/App_Data/Settings/Settings.json";
                    var path = HostingEnvironment.MapPath(fileUrl);
                    if (!System.IO.File.Exists(path))
                    {
                        System.IO.File.WriteAllText(path, "{}");
                    }

                    var text = System.IO.File.ReadAllText(path);
                    var json = JObject.Parse(text);

                    // The token is passed through ModuleSettings to stamp ModifiedAt and to store
                    // it with camelCase property names.
                    var settingsObject = getModuleSettingsObject(settings);
                    settingsObject.ModifiedAt = DateTimeOffset.Now;
                    settings = moduleSettingsToJToken(settingsObject);
                    json[module] = settings;


                    System.IO.File.WriteAllText(path, json.ToString());

                    // Evicting the cached section makes the next GetModuleSettings reload the
                    // saved values from file.
                    caching.RemoveFromCache(logger, cacheKey + module, false);

                    done = true;
                }
            }
            catch (Exception x)
            {
                // Any failure is logged and reported as false; if the write fails, the cached
                // entry is left as it was.
                logger.Error($"Could not save module settings", x);
            }


            return done;
        }

        public bool SaveModuleData(string module, JToken data, string fileName)
        {
            bool done = false;
            // The key is built from the name as passed in, before it is mapped to a path.
            // GetModuleData builds the same key, so a save evicts the entry that a read cached.
            string cacheKey = $"moduledata:{fileName}";
            try
            {
                // A bare name such as "menu" maps to ~/App_Data/Settings/menu.json; a name
                // containing a slash is passed to MapPath as given.
                if (!fileName.Contains("/"))
                {
                    fileName = $"~/App_Data/Settings/{fileName}.json";
                }
                lock (dataSyncLock)
                {
                    var path = HostingEnvironment.MapPath(fileName);

                    // Overwrites the whole file with the token's JSON text.
                    System.IO.File.WriteAllText(path, data.ToString());
                    caching.RemoveFromCache(logger, cacheKey, false);

                    done = true;
                }
            }
            catch (Exception x)
            {
                logger.Error($"Could not save module data to file:{fileName}", x);
            }

            return done;

        }

        public T GetModuleData<T>(string module, string fileName)
        {
            CacheDuration duration = CacheDuration.Medium;
            string cacheKey = $"moduledata:{fileName}";
            // Nothing is cached when the file is missing, so each call for a missing file checks
            // the disk again and returns default(T).
            T result = caching.GetFromCache<T>(cacheKey);
            if (result == null)
            {
                try
                {
                    if (!fileName.Contains("/"))
                    {
                        fileName = $"~/App_Data/Settings/{fileName}.json";
                    }
                    // The name is already a path here, so getDataFromFile's own mapping check
                    // leaves it unchanged; that method returns null for a missing file.
                    var jToken = getDataFromFile(module, fileName);

                    if (jToken != null)
                    {
                        result = jToken.ToObject<T>();

                        caching.ForceAddToCache(cacheKey, result, duration);
                    }
                }
                catch (Exception x)
                {
                    // Parse or conversion errors are logged, and default(T) is returned without
                    // being cached.
                    logger.Error($"Could not get data from {fileName}", x);
                }
            }

            return result;
        }

        public bool SaveModuleSettings(ModuleSettings settings, string module = DefaultModuleName)
        {
            // Serializes with camelCase names and delegates to the token overload, which also
            // stamps ModifiedAt.
            var settingsJToken = moduleSettingsToJToken(settings);

            return SaveModuleSettings(module, settingsJToken);
        }

        public ModuleSettings GetModuleSettingsObject(string module = DefaultModuleName)
        {
            ModuleSettings result = null;
            try
            {
                // Any failure while loading or converting is logged and yields null rather than an
                // exception.
                var jToken = GetModuleSettings(module);
                result = getModuleSettingsObject(jToken);
            }
            catch (Exception x)
            {
                logger.Error("Could not get module settings", x);
            }
            return result;
        }

        public MeldeviaUser GetMeldeviaUser(HttpRequestMessage request)
        {
            MeldeviaUser user = null;

            var currentLoginName = getUserLoginName(request);
            // With no login name in the query string, the request's current principal is fetched
            // through a cached lookup; the resulting user is not cached here.
            if (string.IsNullOrWhiteSpace(currentLoginName))
            {
                var principal = MeldeviaSite.GetCurrentPrincipalCached(caching, request);
                if (principal != null)
                {
                    user = new MeldeviaUser
                    {
                        DisplayName = principal.DisplayName,
                        LoginName = principal.LoginName,
                        Email = principal.Email
                    };
                }
            }
            else
            {
                var cacheKey = $"{userCacheKey}:{currentLoginName}";
                // Users found by login name are cached VeryLong per login name. A login with no
                // exact match is not cached, so it is searched again on the next call.
                user = caching.GetFromCache<MeldeviaUser>(cacheKey);
                if (user == null)
                {
                    var site = new MeldeviaSite(new MeldeviaService(this.logger, request));
                    // The search term comes from Utils.GetLastPartOfSpLoginName with a backslash
                    // separator. Because the search can return several principals, only one whose
                    // full login name equals currentLoginName, ignoring case, is accepted.
                    string searchFor = Utils.GetLastPartOfSpLoginName(currentLoginName, "\\");
                    var principals = site.SearchPrincipals(searchFor);
                    foreach (var principal in principals)
                    {
                        if (principal.LoginName.Equals(currentLoginName, StringComparison.OrdinalIgnoreCase))
                        {
                            user = new MeldeviaUser
                            {
                                DisplayName = principal.DisplayName,
                                LoginName = principal.LoginName,
                                Email = principal.Email
                            };
                            caching.AddToCache(cacheKey, user, CacheDuration.VeryLong);

                            break;
                        }
                    }
                }
            }

            return user;
        }

        private static string getUserLoginName(HttpRequestMessage request)
        {
            // A query value of "undefined", in any letter case, is treated the same as no login
            // name.
            string currentLoginName = Utils.GetQueryStringParam(request, Utils.QueryStringParams.LoginName, false);
            if (currentLoginName.Equals("undefined", StringComparison.OrdinalIgnoreCase))
            {
                currentLoginName = "";
            }

            return currentLoginName;
        }

        private JToken removeFromCacheAndSaveSettings(JToken settings, string module)
        {
            // When keys are queued, they are evicted, the list is cleared and saved, and the
            // returned token reflects the cleared list; otherwise the input token is returned as
            // is.
            var result = settings;
            var settingsObject = getModuleSettingsObject(settings);
            if (settingsObject.RemoveFromCache.Count > 0)
            {
                foreach (var cacheKey in settingsObject.RemoveFromCache)
                {
                    caching.RemoveFromCache(logger, cacheKey, false);
                }
                settingsObject.RemoveFromCache = new List<string>();
                // Saving also evicts this module's settings cache entry, so the next read reloads
                // from file.
                SaveModuleSettings(settingsObject, module);
                result = moduleSettingsToJToken(settingsObject);
            }

            return result;
        }

        private JToken getSettingsFromFile(string module)
        {
            const string fileUrl = "~/App_Data/Settings/Settings.json";
            var path = HostingEnvironment.MapPath(fileUrl);
            // A missing file is created as an empty object, so an unknown module returns null
            // rather than throwing.
            if (!System.IO.File.Exists(path))
            {
                System.IO.File.WriteAllText(path, "{}");
            }

            var text = System.IO.File.ReadAllText(path);
            var json = JObject.Parse(text);
            var settings = json[module];

            return settings;
        }

        private JToken getDataFromFile(string module, string fileName)
        {
            JToken settings = null;


            if (!fileName.Contains("/"))
            {
                fileName = $"~/App_Data/Settings/{fileName}.json";
            }

            var path = HostingEnvironment.MapPath(fileName);


            // A missing file yields null. Existing files are read under dataSyncLock, so a read
            // does not interleave with SaveModuleData in this process.
            if (System.IO.File.Exists(path))
            {
                lock (dataSyncLock)
                {
                    var text = System.IO.File.ReadAllText(path);
                    settings = JToken.Parse(text);
                }
            }

            return settings;
        }

        private ModuleSettings getModuleSettingsObject(JToken jToken)
        {
            // A null token, such as a missing module section, gives a default ModuleSettings
            // instead of null.
            return jToken?.ToObject<ModuleSettings>() ?? new ModuleSettings();
        }

        public JToken moduleSettingsToJToken(ModuleSettings settings)
        {
            // CamelCase names keep the stored JSON in the same form that SaveModuleSettings
            // writes.
            JsonSerializer jsonSerializer = new JsonSerializer { ContractResolver = new CamelCasePropertyNamesContractResolver() };

            return JToken.FromObject(settings, jsonSerializer);
        }

        public JToken ObjectToJToken<T>(T obj)
        {
            // Uses the same camelCase serialization as moduleSettingsToJToken, for any type.
            JsonSerializer jsonSerializer = new JsonSerializer { ContractResolver = new CamelCasePropertyNamesContractResolver() };

            return JToken.FromObject(obj, jsonSerializer);
        }

        public SitesWithIntegration GetSiteWithIntegration(int instanceId, string module = DefaultModuleName)
        {
            var settings = GetModuleSettingsObject(module);
            // Returns the first site whose InstanceId matches, or null when none does.
            foreach (var site in settings.SitesWithIntegration)
            {
                if (site.InstanceId == instanceId)
                {
                    return site;
                }
            }
            return null;
        }

        #region Default static values
        /// <summary>
        /// The default module to use in some methods
        /// </summary>
        public const string DefaultModuleName = "DordeVio";
        #endregion
    }
}
