// Stands in for SharePoint's client library (CSOM) and keeps sites in a folder (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    // Maps URLs onto the folder SHAREPOINT_STANDIN_ROOT names, and reads and writes its JSON files.
    internal sealed class SiteFolder
    {
        private static readonly Regex IsoDate = new Regex(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}");
        private readonly string hostPath;

        public SiteFolder(string webFullUrl)
        {
            var root = Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN_ROOT");
            if (string.IsNullOrWhiteSpace(root))
            {
                throw new InvalidOperationException("SHAREPOINT_STANDIN_ROOT is not set: point it at the folder that holds the SharePoint stand-in's sites.");
            }

            var uri = new Uri(webFullUrl);
            hostPath = Path.GetFullPath(Path.Combine(root, uri.Host));
            WebServerRelativeUrl = Normalize(Uri.UnescapeDataString(uri.AbsolutePath));
        }

        // "/sites/dev", or "/" for a root site.
        public string WebServerRelativeUrl { get; }
        public string WebPath => Map(WebServerRelativeUrl);

        // A server-relative URL as is; any other is taken relative to the web.
        public string Resolve(string url) => Normalize(url.StartsWith("/", StringComparison.Ordinal) ? url : WebServerRelativeUrl.TrimEnd('/') + "/" + url);

        // The local path of a URL: the host's folder plus the server-relative URL.
        public string Map(string url)
        {
            var relative = Resolve(url).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            var path = Path.GetFullPath(Path.Combine(hostPath, relative));
            if (path != hostPath && !path.StartsWith(hostPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new ServerException($"The URL {url} leaves the site.", 400, "System.ArgumentException");
            }

            return path;
        }

        public static bool SameUrl(string left, string right) => string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);

        public static JObject ReadJson(string path)
        {
            using (var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        public static JObject ReadJsonOrEmpty(string path) => System.IO.File.Exists(path) ? ReadJson(path) : new JObject();

        public static void WriteJson(string path, JToken json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, json.ToString(Formatting.Indented));
        }

        // A stored value as CSOM hands it out: users, UTC dates, taxonomy terms, numbers, strings.
        public static object ToValue(JToken token)
        {
            switch (token?.Type ?? JTokenType.Null)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.Object:
                    // Any object with LookupValue or LookupId becomes a FieldUserValue, even for
                    // plain lookup fields, where CSOM hands out a FieldLookupValue; other objects
                    // stay raw JObjects.
                    return token["LookupValue"] != null || token["LookupId"] != null ? token.ToObject<FieldUserValue>() : (object)token;
                case JTokenType.Array:
                    var array = (JArray)token;
                    if (array.Count > 0 && array.All(t => t is JObject && t["TermGuid"] != null))
                    {
                        return new TaxonomyFieldValueCollection(array.Select(t => t.ToObject<TaxonomyFieldValue>()));
                    }

                    return array.Select(ToValue).ToArray();
                case JTokenType.Integer:
                    var number = (long)token;
                    return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
                case JTokenType.String:
                    // Any string that starts like an ISO date-time becomes a DateTime, even in a
                    // text field, where CSOM would return the string.
                    return TryParseDate((string)token, out var date) ? (object)date : (string)token;
                default:
                    return ((JValue)token).Value;
            }
        }

        public static Dictionary<string, object> ToValues(JObject json) => json.Properties().ToDictionary(p => p.Name, p => ToValue(p.Value));

        public static JToken ToToken(object value)
        {
            if (value is DateTime date)
            {
                return date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);
            }

            return value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        public static bool TryParseDate(string text, out DateTime date)
        {
            date = default(DateTime);
            return text != null && IsoDate.IsMatch(text)
                && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date);
        }

        private static string Normalize(string url)
        {
            var trimmed = (url ?? "").Trim().TrimEnd('/');
            return trimmed.StartsWith("/", StringComparison.Ordinal) ? trimmed : "/" + trimmed;
        }
    }
}
