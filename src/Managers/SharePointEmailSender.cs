/*
 * Sends an email through SharePoint's utility email API, using an app-only client context for the
 * tenant site configured under TenantSiteUrl. SendEmail copies the caller's settings into
 * EmailProperties, queues the send and then executes the request with retries.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using DordeVio.Models;
using DordeVio.MeldeviaServices;

namespace DordeVio.Managers
{
    public class SharePointEmailSender
    {
        private readonly string tenantSiteUrl;

        public SharePointEmailSender()
        {
            tenantSiteUrl = WebConfigurationManager.AppSettings.Get("TenantSiteUrl");
        }

        public void SendEmail(Models.EmailSettings settings)
        {

            using (var clientContext = new MeldeviaClientContextFactory().GetAppOnlyClientContext(tenantSiteUrl))
            {
                // When To is null or empty, it is replaced by a list holding one null entry; all
                // other fields are passed through unchanged.
                EmailProperties emailProperties = new EmailProperties
                {
                    AdditionalHeaders = settings.AdditionalHeaders,
                    BCC = settings.BCC,
                    Body = settings.Body,
                    CC = settings.CC,
                    From = settings.From,
                    To = settings.To == null || settings.To.Count() <= 0
                                    ? new List<string> { null }
                                    : settings.To,
                    Subject = settings.Subject
                };

                // This only queues the request on the context; nothing is sent until
                // ExecuteQueryRetry runs it, with a retry count of 10 and a 500 ms delay.
                Utility.SendEmail(clientContext, emailProperties);

                clientContext.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");
            }
        }
    }
}
