/*
 * Exposes Web API endpoints under api/wizdomproject that create projects, SharePoint sites and
 * installs, and that report instances and process status. Every action except GetProcessStatus
 * reads the DordeVio module settings and then builds a new MeldeviaBusinessAppManager. That
 * manager gets the logger, the CacheManager cache, the current request and a business-app id, and
 * the action delegates to it. Long-running operations take a processId Guid from the route, and
 * GetProcessStatus passes that id to the manager's static GetStatus.
 */
using Microsoft.SharePoint.Client;
using DordeVio.Caching;
using DordeVio.Integration.Managers;
using DordeVio.Integration.Objects;
using DordeVio.Managers;
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace DordeVio.Controllers
{
    [RoutePrefix("api/wizdomproject")]
    public class MeldeviaProjectController : ApiController
    {
        private readonly WcmStarterSettingsManager stgMng;
        private readonly ILogger logger = LoggerManager.Instance;
        /// <summary>
        /// Set from CacheManager.Instance, so every controller instance uses the same cache object
        /// once it exists.
        /// </summary>
        private readonly ICache caching = CacheManager.Instance;

        public MeldeviaProjectController()
        {
            stgMng = new WcmStarterSettingsManager();
        }

        [HttpPost]
        [Route("create/{processId}")]
        public void CreateProject(Guid processId, [FromBody]MeldeviaProject meldeviaProject)
        {
            // Unlike the other actions, which pass 0, this one hands the manager a fixed id of 2.
            int businessAppId = 2;
            int siteTypeId = 4; // Microsoft Groups

            // A SiteTypeId of 0 is the int default for a missing value, so type 4 is filled in;
            // any non-zero value is kept.
            if (meldeviaProject.SiteTypeId == 0)
            {
                meldeviaProject.SiteTypeId = siteTypeId;
            }

            // The returned settings object is not used; the call runs before the manager is built.
            stgMng.GetModuleSettingsObject("DordeVio");

            MeldeviaBusinessAppManager mng = new MeldeviaBusinessAppManager(logger, caching, Request, stgMng, businessAppId);

            mng.CreateMeldeviaProject(meldeviaProject, processId);
        }

        [HttpPost]
        [Route("spsite/{meldeviaProjectID}/{processId}")]
        public void CreateSPSite(int meldeviaProjectID, Guid processId)
        {
            // Project id 0 is rejected with 400 before any settings or manager work.
            if (meldeviaProjectID == 0)
            {
                throw new HttpResponseException(System.Net.HttpStatusCode.BadRequest);
            }

            stgMng.GetModuleSettingsObject("DordeVio");

            int businessAppId = 0; // Use Current WCM Starter
            MeldeviaBusinessAppManager mng = new MeldeviaBusinessAppManager(logger, caching, Request, stgMng, businessAppId);

            mng.CreateSharepointSite(meldeviaProjectID, processId);
        }

        [HttpPost]
        [Route("installwizdom/{processId}")]
        public void InstallMeldevia(Guid processId, [FromUri]string url)
        {
            stgMng.GetModuleSettingsObject("DordeVio");

            int businessAppId = 0; // Use Current WCM Starter
            MeldeviaBusinessAppManager mng = new MeldeviaBusinessAppManager(logger, caching, Request, stgMng, businessAppId);

            mng.InstallMeldevia(url, processId);
        }

        [HttpGet]
        [Route("instance/id")]
        public int GetMeldeviaProjectInstanceId()
        {
            stgMng.GetModuleSettingsObject("DordeVio");
            // Passes 0 directly, the same id the other actions label as the current WCM Starter.
            MeldeviaBusinessAppManager mng = new MeldeviaBusinessAppManager(logger, caching, Request, stgMng, 0);

            return mng.GetInstanceId();
        }

        [HttpGet]
        [Route("wizdomprojectinstances")]
        public BusinessAppResult GetMeldeviaProjectInstances()
        {
            stgMng.GetModuleSettingsObject("DordeVio");

            int businessAppId = 0; // Use Current WCM Starter
            MeldeviaBusinessAppManager mng = new MeldeviaBusinessAppManager(logger, caching, Request, stgMng, businessAppId);

            return mng.GetMeldeviaProjectInstances();
        }

        [HttpGet]
        [Route("coursemanagementinstances")]
        public BusinessAppResult GetCourseManagementInstances()
        {
            stgMng.GetModuleSettingsObject("DordeVio");

            int businessAppId = 0; // Use Current WCM Starter
            MeldeviaBusinessAppManager mng = new MeldeviaBusinessAppManager(logger, caching, Request, stgMng, businessAppId);

            return mng.GetCourseManagementInstances();
        }

        [HttpGet]
        [Route("status/{processId}")]
        public int GetProcessStatus(string processId)
        {
            // A malformed processId makes new Guid throw FormatException, which reaches the client
            // as a server error rather than 400.
            return MeldeviaBusinessAppManager.GetStatus(new Guid(processId), Request);
        }
    }
}
