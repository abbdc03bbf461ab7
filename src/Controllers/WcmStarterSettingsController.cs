/*
 * Serves module settings under api/wcmStartersettings. GET returns the app settings or one of two
 * timestamps, and POST saves raw JSON for a module. All of this goes through one
 * WcmStarterSettingsManager created per controller instance. The two timestamp endpoints are
 * marked ClientCache with 15 minutes.
 */
using Newtonsoft.Json.Linq;
using DordeVio.Attributes;
using DordeVio.Managers;
using DordeVio.Models;
using System;
using System.Net;
using System.Net.Http;
using DordeVio.MeldeviaServices;
using System.Web.Http;
using DordeVio.Caching;

namespace DordeVio.Controllers
{
    [RoutePrefix("api/wcmStartersettings")]
    public class WcmStarterSettingsController : ApiController
    {
        private WcmStarterSettingsManager stgMng;
        public WcmStarterSettingsController()
        {
            stgMng = new WcmStarterSettingsManager();
        }


        [HttpGet]
        [Route("{module}")]
        public AppSettings GetModuleSettings(string module)
        {
            // Passes the request along with the module name, unlike the other actions, which use
            // only the module name.
            return stgMng.GetAppSettings(Request, module);
        }

        [HttpPost]
        [Route("{module}")]
        public HttpResponseMessage SaveModuleSettings(string module, [FromBody]JToken settings)
        {
            stgMng.SaveModuleSettings(module, settings);
            // Answers 200 once SaveModuleSettings returns; an exception from it propagates
            // instead.
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        [HttpGet]
        [Route("{module}/lastreset")]
        [ClientCache(Minutes = 15)]
        public DateTimeOffset GetLastResetTime(string module)
        {
            BaseConfig config = stgMng.GetModuleSettingsObject(module);
            // Each call loads the module settings anew and returns only their CacheResetAt value.
            return config.CacheResetAt;
        }

        [HttpGet]
        [Route("{module}/lastmodified")]
        [ClientCache(Minutes = 15)]
        public DateTimeOffset GetLastModified(string module)
        {
            BaseConfig config = stgMng.GetModuleSettingsObject(module);
            return config.ModifiedAt;
        }
    }
}
