/*
 * Receives webhook posts under api/webhook. Course-management mail events and site-role events are
 * delegated to a new MeldeviaBusinessAppManager, and the mail event runs on a background task so
 * the request returns at once. The install event installs the module on the posted site URL, using
 * a process manager and a process id created per controller instance. The three site-created
 * events only log their arguments with the app and host URLs and then report that they are not
 * implemented.
 */
using DordeVio.Caching;
using DordeVio.Integration.Managers;
using DordeVio.Managers;
using DordeVio.MeldeviaServices;
using DordeVio.MeldeviaServices.Domain;
using DordeVio.MeldeviaServices.Objects;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace DordeVio.Controllers
{
    [RoutePrefix("api/webhook")]
    public class WebhookController : ApiController
    {
        private readonly WcmStarterSettingsManager stgMng;
        private readonly WebHooksManager webhooksMng;
        private readonly ILogger logger = LoggerManager.Instance;
        private readonly ICache caching = CacheManager.Instance;

        private ProcessManager processMng = new ProcessManager("InstallCustom");
        /// <summary>
        /// Web API builds a controller per request, so each install webhook gets a fresh id.
        /// </summary>
        private Guid processId = Guid.NewGuid();

        public WebhookController()
        {
            stgMng = new WcmStarterSettingsManager();
            webhooksMng = new WebHooksManager(logger);
        }

        [HttpPost]
        [Route("courseManagementmailsending")]
        public void CourseManagementMailSending([FromBody]CourseManagementMailSendingEventArgs args)
        {
            int businessAppId = 0; // Use Current WCM Starter
            MeldeviaBusinessAppManager mng = new MeldeviaBusinessAppManager(logger, caching, Request, stgMng, businessAppId);

            // Call the SendOriginalCalendarInvite in a separate thread so call the global webhooks timeout
            // The request's context goes along, so the settings file can still be mapped there.
            var context = System.Web.HttpContext.Current;
            // HttpContext.Current is per-thread, so the captured context is assigned inside the
            // task before the manager runs. The task is started and never awaited, so exceptions
            // thrown inside it do not reach this request.
            Task taskForCalendarInvite = new Task(() => { System.Web.HttpContext.Current = context; mng.SendOriginalCalendarInvite(args, Request); });
            taskForCalendarInvite.Start();

        }


        [HttpPost]
        [Route("businessappsiterolesupdated")]
        public void BusinessAppSiteRolesUpdated([FromBody] BusinessAppSiteRolesUpdatedEventArgs args)
        {
            int businessAppId = 0; // Use Current WCM Starter
            MeldeviaBusinessAppManager mng = new MeldeviaBusinessAppManager(logger, caching, Request, stgMng, businessAppId);

            // Runs on the request thread, unlike the mail event, so the response waits for the
            // update.
            mng.UpdateBusinessAppSiteRoles(args, Request);
        }

        [HttpPost]
        [Route("wizdominstalled")]
        public void MeldeviaInstalled([FromBody] MeldeviaInstalledEventArgs args)
        {
            // A null body is logged, and the call still returns normally, so the sender gets a
            // success status.
            if (args == null)
            {
                logger.Error("MeldeviaInstalled called with no args!");
            }
            else
            {
                try
                {
                    logger.Info($"Installing the module on {args.SiteUrl}");

                    SharePointSite sp = new SharePointSite(args.SiteUrl);
                    // The same processMng and processId created with this controller are handed to
                    // the install.
                    sp.InstallModule(processMng, processId);

                    logger.Info($"The module is installed on {args.SiteUrl}!");
                }
                catch (Exception ex)
                {
                    // Installation errors are logged and not rethrown, so the sender is not told
                    // of the failure.
                    logger.Error($"Error when executing MeldeviaInstalled on {args.SiteUrl}!", ex);
                }
            }
        }

        [HttpPost]
        [Route("wizdomsitecreated")]
        public void MeldeviaSiteCreated([FromBody] MeldeviaSiteCreatedEventArgs args)
        {
            string argsString = "";
            // args is null when the body is missing or cannot be bound. The flag is passed on so
            // that notImplementLog reports it.
            bool argIsNull = (args == null);
            if (!argIsNull)
            {
                argsString = $"parentUrl:{args.ParentWebUrl} siteUrl:{args.SiteUrl} created by:{args.CreatorLoginName} Template:{args.TemplateName}";
            }

            notImplementLog("MeldeviaSiteCreated", argIsNull, argsString);
        }

        [HttpPost]
        [Route("businessappsharepointsitecreated")]
        public void BusinessAppSharePointSiteCreated([FromBody] BusinessAppSharePointSiteCreatedEventArgs args)
        {
            string argsString = "";
            bool argIsNull = (args == null);
            if (!argIsNull)
            {
                argsString = $"siteUrl:{args.siteUrl} siteId:{args.siteId} creatorLoginName:{args.creatorLoginName}";
            }

            notImplementLog("BusinessAppSharePointSiteCreated", argIsNull, argsString);
        }

        [HttpPost]
        [Route("businessappsitecreated")]
        public void BusinessAppSiteCreated([FromBody] BusinessAppSiteCreatedEventArgs args)
        {
            string argsString = "";
            bool argIsNull = (args == null);
            if (!argIsNull)
            {
                argsString = $"SiteId:{args.SiteId}";
            }

            notImplementLog("BusinessAppSiteCreated", argIsNull, argsString);
        }

        /// <summary>
        /// With null args it logs an error and stops. Otherwise it logs the event with the app and
        /// host URLs read from the request, then logs Not Implemented even when reading those URLs
        /// failed.
        /// </summary>
        private void notImplementLog(string eventName, bool argIsNull, string argsString)
        {
            if (argIsNull)
            {
                logger.Error($"{eventName} called with no args!");
                return;
            }

            try
            {
                // Both lookups read the current Request, so this helper only works inside an
                // action call.
                string appUrl = Utils.GetMeldeviaAppUrl(Request);
                string spHostUrl = Utils.GetSPHostUrl(Request);

                logger.Info($"{eventName}. appUrl:{appUrl} SPHostUrl:{spHostUrl}. Args=> {argsString}");
            }
            catch (Exception ex)
            {
                logger.Error($"Error when executing {eventName}!", ex);
            }

            logger.Info($"{eventName}. Not Implemented...");
        }
    }
}
