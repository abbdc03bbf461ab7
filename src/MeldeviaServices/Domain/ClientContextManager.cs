/*
 * Gets OAuth access tokens from Azure AD for service accounts whose credentials are kept in
 * web.config appSettings. The three role-specific getters look up a username and password pair
 * through getUserNameAndPwd, then pass it to GetAccessToken. getUserNameAndPwd falls back to the
 * SearchUsername/SearchPassword pair, and throws if that pair is also incomplete. GetAccessToken
 * first checks the injected cache. Only on a miss does it post a password-grant form to the
 * login.microsoftonline.com token endpoint. It then reads access_token from the JSON reply and
 * caches it for the short duration.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Net.Http;
using System.Web;
using System.Web.Configuration;
using DordeVio.Caching;
using System.Collections.Generic;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using Briretro.SharePoint;

namespace DordeVio.MeldeviaServices.Domain
{
    public class ClientContextManager
    {
        private readonly ILogger logger;
        /// <summary>
        /// Shared by every token request. Entries are keyed per site url and credential pair, so
        /// different accounts or resources never share a token.
        /// </summary>
        private readonly ICache caching;
        // to use default enduser account for admin
        private readonly string defaultAdminAccountUsernameKey = "SearchUsername";
        private readonly string defaultAdminAccountPwdKey = "SearchPassword";

        public ClientContextManager(ILogger logger, ICache cache)
        {
            this.logger = logger;
            this.caching = cache;
        }


        /// <summary>
        /// Get acces token with permission to see all user/profile info and manage terms
        /// </summary>
        /// <param name="siteUrl">optional url to mysite or tenant site. If not provided it uses url from web.config</param>
        /// <returns>accss token</returns>
        public string GetTenantAdminAccessToken(string siteUrl = "")
        {
            // Uses TenantUsername/TenantPassword, or the fallback pair. Throws if neither pair is
            // complete.
            var accountInfo = getUserNameAndPwd("TenantUsername", "TenantPassword");

            return GetAccessToken(accountInfo.UserName, accountInfo.Password, siteUrl);
        }

        public string GetNoticeboardAdminAccessToken(string siteUrl = "")
        {
            // Same flow as GetTenantAdminAccessToken, with the NoticeboardAdmin keys.
            var accountInfo = getUserNameAndPwd("NoticeboardAdminUsername", "NoticeboardAdminPassword");

            return GetAccessToken(accountInfo.UserName, accountInfo.Password, siteUrl);
        }

        public string GetMeldeviaProjectAdminAccessToken(string siteUrl = "")
        {
            // Same flow as GetTenantAdminAccessToken, with the MeldeviaCourseAdmin keys.
            var accountInfo = getUserNameAndPwd("MeldeviaCourseAdminUsername", "MeldeviaCourseAdminPassword");

            return GetAccessToken(accountInfo.UserName, accountInfo.Password, siteUrl);
        }

        /// <summary>
        /// Gets access token
        /// </summary>
        /// <param name="username">username</param>
        /// <param name="password">password</param>
        /// <param name="siteUrl">Can be any web url on tenant to get access. Need to cosnist of to/from strings</param>
        /// <returns>access token</returns>
        public string GetAccessToken(string username, string password, string siteUrl = "")
        {
            // check if there is a cached access token
            string cacheToken;

            // The key uses siteUrl exactly as passed, before any fallback. For example, "" gives
            // "token::" followed by the two hash codes. An explicit url that resolves to the same
            // resource gets its own separate entry.
            var cacheKey = $"token:{siteUrl}:{username.GetHashCode()}{password.GetHashCode()}";
            cacheToken = caching.GetFromCache<string>(cacheKey);

            // Only a null or empty cached value leads to a request. Otherwise the cached token is
            // returned without contacting Azure AD.
            if (string.IsNullOrEmpty(cacheToken))
            {

                // The resource is resolved in order: the argument, then ResourceId, then
                // TenantSiteUrl. A whitespace-only value counts as empty at each step.
                string resourceId = siteUrl;

                if (string.IsNullOrWhiteSpace(resourceId))
                {
                    resourceId = WebConfigurationManager.AppSettings.Get("ResourceId");

                }

                if (string.IsNullOrWhiteSpace(resourceId)) // still empty, we use tenanturl
                {
                    resourceId = WebConfigurationManager.AppSettings.Get("TenantSiteUrl");

                }

                // The tenant name becomes part of the token endpoint path.
                string tenant = WebConfigurationManager.AppSettings.Get("AzureTenantname");
                string clientId = WebConfigurationManager.AppSettings.Get("ClientId");
                string clientSecret = WebConfigurationManager.AppSettings.Get("ClientSecret");

                // Form fields for the OAuth2 resource owner password grant on the v1 endpoint,
                // which takes a resource rather than a scope.
                List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("resource", resourceId),
                    new KeyValuePair<string, string>("grant_type", "password"),
                    new KeyValuePair<string, string>("username", username),
                     new KeyValuePair<string, string>("password", password),
                    new KeyValuePair<string, string>("client_id", clientId),
                    new KeyValuePair<string, string>("client_secret", clientSecret)
                };
                using (HttpClient httpClient = new HttpClient())
                {
                    string uri = string.Format("https://login.microsoftonline.com/{0}/oauth2/token?api-version=1.0", tenant);
                    httpClient.BaseAddress = new Uri(uri);
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add
                        (new MediaTypeWithQualityHeaderValue("application/json"));

                    FormUrlEncodedContent content = new FormUrlEncodedContent(paramList);

                    // Blocks the calling thread until the reply arrives. The body is read whatever
                    // the status code.
                    HttpResponseMessage response = httpClient.PostAsync("token", content).Result;
                    var reply = response.Content.ReadAsStringAsync().Result;

                    // Throws if the reply body is not valid JSON.
                    dynamic result = JToken.Parse(reply);

                    // For a JSON object that has no access_token property, the dynamic lookup
                    // yields null.
                    cacheToken = result.access_token;

                    // Stored under the same key checked above, so later calls with the same url
                    // and credentials reuse this token until the cache drops it.
                    caching.AddToCache(cacheKey, cacheToken, CacheDuration.Short);
                }
            }

            return cacheToken;
        }

        /// <summary>
        /// Both values must be non-blank. If either role-specific value is blank, both are replaced
        /// by the fallback pair, so values from the two pairs are never mixed. If the result is
        /// still incomplete, the method logs the key names and throws.
        /// </summary>
        private AccountInfo getUserNameAndPwd(string userNameKey, string passwordKey)
        {
            // first check if specific account keys exist in appsettings
            var accountInfo = new AccountInfo
            {
                UserName = WebConfigurationManager.AppSettings.Get(userNameKey),
                Password = WebConfigurationManager.AppSettings.Get(passwordKey)
            };

            // if not exist, then use the default user for admin
            if (string.IsNullOrWhiteSpace(accountInfo.UserName) || string.IsNullOrWhiteSpace(accountInfo.Password))
            {
                accountInfo.UserName = WebConfigurationManager.AppSettings.Get(defaultAdminAccountUsernameKey);
                accountInfo.Password = WebConfigurationManager.AppSettings.Get(defaultAdminAccountPwdKey);
            }

            // still not found specific account, throw exception
            if (string.IsNullOrWhiteSpace(accountInfo.UserName) || string.IsNullOrWhiteSpace(accountInfo.Password))
            {
                var errorMsg = $"ClientContextManager. Error Getting user info. Check appSettings for keys: {userNameKey} / {passwordKey} or  default used keys: {defaultAdminAccountUsernameKey} / {defaultAdminAccountPwdKey} ";
                logger.Error(errorMsg);
                throw new Exception(errorMsg);
            }

            return accountInfo;
        }

        /// <summary>
        /// Private holder pairing a username with its password for one lookup.
        /// </summary>
        private class AccountInfo
        {
            public string UserName { get; set; }
            public string Password { get; set; }
        }
    }
}
