/*
 * Exposes the module's administration endpoints under api/administration: installing the module
 * with progress tracked by process id, comparing the module version with a remote version service,
 * reading and writing the AppMenuBuilder section of App_Data/Settings/Settings.json, and
 * inspecting or clearing the shared cache. Install registers the total step count with a
 * ProcessManager before running the site install and then webhook registration. The status and
 * error endpoints read that progress back by the same id. Settings writes take the same lock that
 * WcmStarterSettingsManager uses for that file, so writes from both classes run one at a time.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Web.Http;
using DordeVio.Caching;
using DordeVio.Managers;
using DordeVio.MeldeviaServices;
using DordeVio.MeldeviaServices.Domain;
using SP = Microsoft.SharePoint.Client;
using System.Web.Hosting;
using System.IO;
using Newtonsoft.Json;

namespace DordeVio.Controllers
{
    [RoutePrefix("api/administration")]
    public class AdministrationController : ApiController
    {
        /// <summary>
        /// Singleton cache, the same instance WcmStarterSettingsManager reads and writes, so the
        /// cache endpoints below see and change its entries.
        /// </summary>
        private readonly ICache caching = CacheManager.Instance;

        private readonly ILogger logger = LoggerManager.Instance;
        /// <summary>
        /// Each controller instance builds its own ProcessManager named "Install"; Install,
        /// LongOperation, GetStatus and GetError all address processes through it by Guid.
        /// </summary>
        private ProcessManager processMng = new ProcessManager("Install");
        private AdminPagesManager adminPagesMng = new AdminPagesManager();
        /// <summary>
        /// Only assigned when ResetCache runs.
        /// </summary>
        private WcmStarterSettingsManager stgMng;

        [HttpPost]
        [Route("install/{processId}")]
        public void Install(Guid processId)
        {
            logger.Info("Installing the module!");

            #region Prepare data
            MeldeviaSharePointAccess access = new MeldeviaSharePointAccess(Request);

            SharePointSite spSite = new SharePointSite(access.SPHostUrl);

            // The total counts both phases, the site's install steps plus one per module webhook;
            // for example 12 site steps and 3 webhooks give 15.
            var steps = spSite.GetTotalInstallSteps() + WebHooksManager.ModuleWebhooks.Length;
            // Must run before InstallModule and whMng.Install, which report completed steps
            // against this process id.
            processMng.StartProcess(processId, steps);

            #endregion //Prepare data

            spSite.InstallModule(processMng, processId);

            logger.Info("Register webhooks");
            var whMng = new WebHooksManager(logger);
            whMng.Install(Request, processMng, processId);
        }

        [HttpGet]
        [Route("logoperation/{processId}")]
        public void LongOperation(Guid processId)
        {
            // Simulated run: 30 steps at 500 ms each take about 15 seconds, with one progress
            // message per step.
            int steps = 30;
            processMng.StartProcess(processId, steps);
            for (int i = 0; i < steps; i++)
            {
                System.Threading.Thread.Sleep(500);
                processMng.StepCompleted(processId, $"Executing step {i}");
            }
        }

        [HttpGet]
        [Route("getnewversionavailable")]
        public bool GetNewVersionAvailable()
        {
            System.Net.WebClient webClient = new System.Net.WebClient();
            // The body is deserialized as a JSON string, so it must be a quoted string such as
            // "2.1.0"; the Version constructor throws if the text is not a valid version.
            string version = JsonConvert.DeserializeObject<string>(webClient.DownloadString("https://versions.example/api/functions/getmobilemoduleversion"));

            // Example: a remote 2.1.0 against a local 2.0.5 gives true; an equal or older remote
            // version gives false.
            return new Version(version) > Constants.version;
        }

        [HttpGet]
        [Route("getmoduleversion")]
        public string GetModuleVersion()
        {
            return Constants.version.ToString();
        }


        [HttpGet]
        [Route("GetSettings")]
        public JToken GetModuleSettings()
        {
            JToken settings = null;

            if (settings == null)
            {
                // A missing file is first created as an empty object, so a fresh install returns
                // null here, because JObject's indexer yields null for an absent AppMenuBuilder
                // key.
                const string fileUrl = "~/App_Data/Settings/Settings.json";
                var path = HostingEnvironment.MapPath(fileUrl);
                if (!System.IO.File.Exists(path))
                {
                    System.IO.File.WriteAllText(path, "{}");
                }

                var text = System.IO.File.ReadAllText(path);
                var json = JObject.Parse(text);
                settings = json["AppMenuBuilder"];
            }

            return settings;
        }

        [HttpPost]
        [Route("SaveSettings")]
        public bool SaveModuleSettings(JToken settings)
        {
            bool done = false;

            try
            {
                // WcmStarterSettingsManager.SaveModuleSettings rewrites this file under the same
                // lock. Without it, one writer could read before the other writes and then drop
                // the other's changes.
                lock (WcmStarterSettingsManager.syncLock)
                {
                    const string fileUrl = "~/App_Data/Settings/Settings.json";
                    var path = HostingEnvironment.MapPath(fileUrl);
                    if (!System.IO.File.Exists(path))
                    {
                        System.IO.File.WriteAllText(path, "{}");
                    }

                    var text = System.IO.File.ReadAllText(path);
                    var json = JObject.Parse(text);
                    // Only the AppMenuBuilder section is replaced; the other sections read from
                    // the file are written back unchanged.
                    json["AppMenuBuilder"] = settings;

                    System.IO.File.WriteAllText(path, json.ToString());

                    done = true;
                }
            }
            catch (Exception x)
            {
                // Any failure, such as a missing Settings folder or malformed JSON, is logged and
                // reported as false.
                logger.Error("Could not save settings", x);
            }
            return done;
        }

        [HttpGet]
        [Route("initcache")]
        public void InitCache(string sourceUrl, string destinationUrl, string contentTypeIdentifier)
        {
            MeldeviaSharePointAccess access = new MeldeviaSharePointAccess(Request);
        }

        [HttpGet]
        [Route("resetcache")]
        public bool ResetCache()
        {
            try
            {
                stgMng = new WcmStarterSettingsManager();
                // Stamps the reset time into the default module's settings before clearing the
                // cache; any exception is reported as false.
                return stgMng.ResetModuleCache();
            }
            catch (Exception)
            {
                return false;
            }
        }

        [HttpGet]
        [Route("getcachesize")]
        public long GetCacheSize()
        {
            return caching.GetCacheSize();
        }

        [HttpGet]
        [Route("getcacheinfo")]
        public List<KeyValuePair<string, int>> GetCacheInfo()
        {
            var keyValuePairs = new List<KeyValuePair<string, int>>();
            // One pair per cache key, holding the size the cache reports for that entry.
            foreach (var cacheKey in caching.GetCacheKeys())
            {
                keyValuePairs.Add(new KeyValuePair<string, int>(cacheKey, caching.GetCacheSize(cacheKey)));
            }
            return keyValuePairs;
        }

        [HttpGet]
        [Route("getcacheitem")]
        public Object GetCacheItem([FromUri]string key)
        {
            return caching.GetFromCache<Object>(key);
        }

        [HttpGet]
        [Route("deletecacheitem")]
        public bool DeleteCacheItem([FromUri]string key)
        {
            return caching.RemoveFromCache(key);
        }

        [HttpGet]
        [Route("error/{processId}")]
        public string GetError(string processId)
        {
            string ret = String.Empty;
            Guid processIdGuid;
            // A non-Guid id yields an empty string instead of an error; a valid id reuses
            // GetStatus.
            if (Guid.TryParse(processId, out processIdGuid))
            {
                ret = GetStatus(processId).ErrorMessage;
            }

            return ret;
        }

        [HttpGet]
        [Route("status/{processId}")]
        public ProcessManager.ProcessInfo GetStatus(string processId)
        {
            ProcessManager.ProcessInfo status = new ProcessManager.ProcessInfo();
            Guid processIdGuid;
            // For an unparsable id, a default ProcessInfo is returned, so the caller gets an empty
            // status rather than an error response.
            if (Guid.TryParse(processId, out processIdGuid))
            {
                status = processMng.GetInfo(processIdGuid);
            }

            return status;
        }

        [HttpGet]
        [Route("gettree")]
        public IHttpActionResult GetPageTree()
        {
            // Wrapped with Json() so the tree is always sent as JSON, whatever content type the
            // request asks for.
            var retVal = adminPagesMng.GetPageTree();

            return Json(retVal);
        }
    }
}
