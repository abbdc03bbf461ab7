/*
 * Registers this module's Meldevia webhooks and reports progress to a ProcessManager step. Install
 * creates a MeldeviaService for the request and passes it to ensureWebHooks. That method fetches
 * the existing registrations and the available events once, then calls ensureWebhook for each name
 * in ModuleWebhooks. ensureWebhook posts a new registration only when none has the same URL and
 * event name, so repeating the install does not add duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using DordeVio.Notifications;
using DordeVio.MeldeviaServices;
using DordeVio.MeldeviaServices.Objects;

namespace DordeVio.Managers
{
    public class WebHooksManager
    {
        private readonly ILogger logger;

        /// <summary>
        /// As initialised this holds one event, and each entry produces one registration check and
        /// one completed-step message.
        /// </summary>
        public static string[] ModuleWebhooks = new string[] { WebHookEventName.BusinessAppSiteRolesUpdated };

        private readonly string webhookRoutePrefix = "api/webhook";

        public WebHooksManager(ILogger logger)
        {
            this.logger = logger;
        }

        public void Install(HttpRequestMessage request, ProcessManager processMng,Guid processId)
        {          
            var meldeviaService = new MeldeviaService(logger, request);
            ensureWebHooks(meldeviaService, processMng, processId);
        }

        private void ensureWebHooks(MeldeviaService meldeviaService, ProcessManager processMng, Guid processId)
        {
            string stepStatus = string.Format("Installing webhooks. Number of webhooks: {0}", ModuleWebhooks.Length);
            processMng.UpdateStepInfo(processId, stepStatus);
            // Both lists are read once and shared by every ensureWebhook call, so a registration
            // posted in this loop is not added to webHooks.
            List<MeldeviaWebHook> webHooks = meldeviaService.GetMeldeviaResource<List<MeldeviaWebHook>>("/api/meldevia/365/webhooks/1/registrations");
            List<WebHookEvent> events = meldeviaService.GetMeldeviaResource<List<WebHookEvent>>("/api/meldevia/365/webhooks/1/events");

            foreach (var webHookEventName in ModuleWebhooks)
            {
                ensureWebhook(meldeviaService, webHooks, events, webHookEventName);
                // The step is marked completed even when ensureWebhook only logged that the event
                // was not offered.
                processMng.StepCompleted(processId, string.Format("{0}. Webhook installed: {1}", stepStatus, webHookEventName));
            }
        }

        private void ensureWebhook(MeldeviaService meldeviaService, List<MeldeviaWebHook> webHooks, List<WebHookEvent> events, string webHookEventName)
        {
            string endpointName = "/api/meldevia/365/webhooks/1/registrations";

            // Example: for BusinessAppSiteRolesUpdated the URL is MeldeviaUrl followed by
            // /DordeVio/api/webhook/businessappsiterolesupdated. The test below compares exactly
            // and is case-sensitive, so a registration that differs only in case counts as
            // missing.
            string webHookUrl = string.Format("{0}/{1}/{2}/{3}", meldeviaService.MeldeviaUrl, "DordeVio", webhookRoutePrefix, webHookEventName.ToLower());

            if (!webHooks.Any(x => x.url == webHookUrl && x.webHookEvent.name == webHookEventName))
            {
                var eventItem = events.FirstOrDefault(x => x.name == webHookEventName);
                // An event name that the server does not list is logged as an error and skipped
                // without throwing.
                if (eventItem != null)
                {
                    meldeviaService.MeldeviaEndpointPost<object, MeldeviaWebHook>(endpointName, new MeldeviaWebHook()
                    {
                        enabled = true,
                        url = webHookUrl,
                        webHookEvent = eventItem
                    }, "");
                }
                else
                {
                    logger.Error(string.Format("ensureWebhook. Could not subscribe to Meldevia webhook: {0}. Webhook not found", webHookEventName), null);
                }
            }
        }


        /// <summary>
        /// Keeps the scheme and authority and, when the path has more than two non-empty segments,
        /// appends the first two with a trailing slash. A path /x/y/page gives the authority plus
        /// /x/y/, while /x/page gives the authority alone.
        /// </summary>
        private string getSPHostUrl(Uri uri)
        {
            string spHostUrl = uri.GetLeftPart(UriPartial.Authority);
            string[] parts = uri.AbsolutePath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 2)
            {
                spHostUrl = string.Format("{0}/{1}/{2}/", spHostUrl, parts[0], parts[1]);
            }

            return spHostUrl;
        }

        /// <summary>
        /// List of events used in this module
        /// </summary>
        public struct WebHookEventName
        {
            public static readonly string BusinessSiteCreated = "BusinessAppSiteCreated";
            public static readonly string MeldeviaInstalled = "MeldeviaInstalled";
            public static readonly string MeldeviaSiteCreated = "MeldeviaSiteCreated";
            public static readonly string BusinessAppSiteRolesUpdated = "BusinessAppSiteRolesUpdated";
            
            public static readonly string BusinessAppSharePointSiteCreated = "BusinessAppSharePointSiteCreated";
            public static readonly string CourseManagementMailSending = "CourseManagementMailSending";
        }
    }
}
