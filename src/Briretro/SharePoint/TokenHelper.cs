using Microsoft.SharePoint.Client;

namespace Briretro.SharePoint
{
    public static class TokenHelper
    {
        /// <summary>
        /// A context for the url whose every request carries the access token as a bearer token.
        /// </summary>
        public static ClientContext GetClientContextWithAccessToken(string targetUrl, string accessToken)
        {
            var context = new ClientContext(targetUrl);
            context.ExecutingWebRequest += (sender, e) =>
            {
                e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accessToken;
            };
            return context;
        }
    }
}
