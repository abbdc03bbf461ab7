using System;
using System.Linq;
using System.Net.Http;

namespace DordeVio.MeldeviaServices
{
    /// <summary>
    /// Reads who and where a request is about: the query string names the SharePoint site, the
    /// Meldevia platform and the user's login; the Authorization header carries the caller's token.
    /// </summary>
    public static class Utils
    {
        public enum QueryStringParams
        {
            SPHostUrl,
            MeldeviaAppUrl,
            LoginName
        }

        public static string GetSPHostUrl(HttpRequestMessage request)
        {
            return GetQueryStringParam(request, QueryStringParams.SPHostUrl, true);
        }

        public static string GetMeldeviaAppUrl(HttpRequestMessage request)
        {
            return GetQueryStringParam(request, QueryStringParams.MeldeviaAppUrl, true);
        }

        /// <summary>
        /// The value of the parameter, or an empty string when it is missing and not required.
        /// </summary>
        public static string GetQueryStringParam(HttpRequestMessage request, QueryStringParams param, bool isRequired)
        {
            var value = request.GetQueryNameValuePairs()
                .FirstOrDefault(p => p.Key.Equals(param.ToString(), StringComparison.OrdinalIgnoreCase)).Value;

            if (string.IsNullOrWhiteSpace(value))
            {
                if (isRequired)
                {
                    throw new ArgumentException($"The query string parameter {param} is missing.");
                }
                value = "";
            }

            return value;
        }

        /// <summary>
        /// The caller's own bearer token, which also tells one user's session from another's.
        /// </summary>
        public static string GetSessionId(HttpRequestMessage request)
        {
            var authorization = request.Headers.Authorization;
            if (authorization != null && authorization.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
            {
                return authorization.Parameter ?? "";
            }

            return "";
        }

        /// <summary>
        /// "i:0#.f|membership|ann@contoso.example" gives "ann@contoso.example".
        /// </summary>
        public static string GetLastPartOfSpLoginName(string fullLoginName, string delimiter = "|")
        {
            string searchFor = fullLoginName;
            var parts = fullLoginName.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1)
            {
                searchFor = parts[parts.Length - 1];
            }
            return searchFor;
        }
    }
}
