/*
 * After an action runs, stamps successful responses with a private Cache-Control max-age built
 * from the Days, Hours, Minutes and Seconds properties. When AllowClientsToDecide is true, query
 * parameters can override days, hours and minutes, but seconds always come from the property. The
 * base filter runs last whether or not a header was set.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http.Filters;

namespace DordeVio.Attributes
{

    /// <summary>
    /// Define a Client Cache Attribute which can be set on Actions and COntrollers
    /// </summary>
    public class ClientCacheAttribute : ActionFilterAttribute
    {
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
   
        /// <summary>
        /// Enumerate Cache Duration options that a client can include in query parameters
        /// </summary>
        public bool AllowClientsToDecide = false;

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            // Skipped for a null or non-success response, and when the case-sensitive text
            // noBrowserCache appears anywhere in the absolute URI, in the path or in the query.
            if (actionExecutedContext.Response != null && actionExecutedContext.Response.IsSuccessStatusCode && !actionExecutedContext.Request.RequestUri.AbsoluteUri.Contains("noBrowserCache"))
            {
                int days = this.Days;
                int hours = this.Hours;
                int minutes = this.Minutes;

                if (AllowClientsToDecide)
                {
                    var queryString = HttpUtility.ParseQueryString(actionExecutedContext.Request.RequestUri.Query);
                    if (queryString.AllKeys.Contains("browserCacheDays"))
                    {
                        // int.Parse throws on an empty or non-numeric value, so the request fails
                        // rather than falling back to the configured days.
                        days = int.Parse(queryString["browserCacheDays"]);
                    }

                    if (queryString.AllKeys.Contains("browserCacheHours"))
                    {
                        hours = int.Parse(queryString["browserCacheHours"]);
                    }

                    if (queryString.AllKeys.Contains("browserCacheMinutes"))
                    {
                        minutes = int.Parse(queryString["browserCacheMinutes"]);
                    }
                }

                // TimeSpan combines the parts, so Days=1, Hours=2, Minutes=0, Seconds=30 give a
                // max-age of 93630 seconds; Private keeps shared caches from storing the response.
                actionExecutedContext.Response.Headers.CacheControl = new CacheControlHeaderValue
                {
                    Private = true,
                    
                    MaxAge = new TimeSpan(days, hours, minutes, this.Seconds)
                };
            }

            base.OnActionExecuted(actionExecutedContext);
        }
    }
}
