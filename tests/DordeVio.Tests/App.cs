/*
 * Helpers that drive the running app over HTTP and then read what it left behind, in the state
 * endpoint at MeldeviaUrl, in its log file, in the settings file and in the SharePoint folder
 * tree. Respond builds each request, adds a bearer token and asserts the status code. Send and Get
 * read the body and deserialize it on top of Respond. WaitFor and WaitForLog poll for effects of
 * background jobs. WithoutSettingsFile and SaveIntegration change the settings and drop the app's
 * cached copy through the administration endpoint, so the next request reads the file again. Every
 * call blocks on .Result, so tests run one step at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordeVio.Tests
{
    /// <summary>
    /// Calls the running app as its users do (scripts/test.sh starts it with tests/seed.json), and
    /// reads what the stand-ins hold afterwards.
    /// </summary>
    public static class App
    {
        public const string AppUrl = "http://127.0.0.1:8080/";
        public const string MeldeviaUrl = "http://127.0.0.1:5080";
        public const string CoursesUrl = "https://contoso.sharepoint.com/sites/courses";
        /// <summary>
        /// One client is shared by every helper. A request that runs past 90 seconds fails with an
        /// exception thrown from .Result, not through the status assertion.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };

        /// <summary>
        /// This is null when the variable is unset, and the Path.Combine calls below then throw
        /// ArgumentNullException.
        /// </summary>
        public static string Root => Environment.GetEnvironmentVariable("DORDEVIO_ROOT");

        public static string Query(string spHostUrl = CoursesUrl)
        {
            // Both values are escaped, so the colon and slashes of each URL are percent-encoded.
            // Callers append the result after "?" or "&".
            return $"SPHostUrl={Uri.EscapeDataString(spHostUrl)}&MeldeviaAppUrl={Uri.EscapeDataString(MeldeviaUrl)}";
        }

        public static string Send(HttpMethod method, string path, object body = null, string token = "ann-token", HttpStatusCode expected = HttpStatusCode.OK)
        {
            return Respond(method, path, body, token, expected).Content.ReadAsStringAsync().Result;
        }

        public static HttpResponseMessage Respond(HttpMethod method, string path, object body = null, string token = "ann-token", HttpStatusCode expected = HttpStatusCode.OK)
        {
            // A path starting with "http" is used as it is, as State does. Any other path is
            // appended to AppUrl, which already ends in "/", so callers write paths without a
            // leading slash.
            var message = new HttpRequestMessage(method, path.StartsWith("http") ? path : AppUrl + path);
            // Every request carries a token. Tests pass a different one to act as another seeded
            // user.
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null)
            {
                // A string body is sent verbatim, so "" gives an empty body typed as JSON. Any
                // other object is serialized by Json.NET. A null body sends no content.
                message.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            var response = client.SendAsync(message).Result;
            // The failure message includes the server's body. SendAsync buffers content by
            // default, so Send can still read the body after this read.
            Assert.True(expected == response.StatusCode, $"{method} {path}: {response.StatusCode} {response.Content.ReadAsStringAsync().Result}");
            return response;
        }

        public static T Get<T>(string path, string token = "ann-token")
        {
            // T can be a JSON container or a plain value such as int or DateTimeOffset, since a
            // bare JSON number or string deserializes straight into it.
            return JsonConvert.DeserializeObject<T>(Send(HttpMethod.Get, path, null, token));
        }

        public static JObject State()
        {
            // The absolute URL bypasses AppUrl, but the request still carries the default bearer
            // token.
            return JObject.Parse(Send(HttpMethod.Get, MeldeviaUrl + "/standin/state"));
        }

        /// <summary>
        /// Waits up to 30 s for a condition that a job fulfils in the background.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            // Polls at most 120 times with 250 ms sleeps, about 30 s in all. The condition is
            // checked before each sleep, so a condition that already holds returns at once.
            for (var i = 0; i < 120 && !condition(); i++)
            {
                Thread.Sleep(250);
            }
            // The condition is checked once more, so a condition that turns true during the last
            // sleep still passes.
            Assert.True(condition(), "Timed out waiting for " + what);
        }

        public static string[] Log()
        {
            // FileShare.ReadWrite lets the file be opened while the running app still has it open
            // for writing.
            using (var stream = new FileStream(Environment.GetEnvironmentVariable("APP_LOG"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                // Lines split on '\n' may keep a trailing '\r'. This does not affect the Contains
                // checks made by callers.
                return reader.ReadToEnd().Split('\n');
            }
        }

        public static void WaitForLog(string text)
        {
            // The whole log is read on each poll, so a matching line written by an earlier test
            // also satisfies the wait.
            WaitFor(() => Log().Any(l => l.Contains(text)), "log line " + text);
        }

        public static string SharePointFile(string serverRelativeUrl)
        {
            // The server-relative URL starts with "/", so it is joined straight onto the host
            // folder name. For example, "/sites/fresh" becomes that host folder's sites/fresh path
            // under the root.
            return Path.Combine(Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN_ROOT"), "contoso.sharepoint.com" + serverRelativeUrl);
        }

        public static JObject Settings()
        {
            // Reads the file from disk rather than through the app, so tests see what was actually
            // saved.
            return JObject.Parse(File.ReadAllText(Path.Combine(Root, "src/App_Data/Settings/Settings.json")));
        }

        /// <summary>
        /// Runs the calls with the settings file missing, then puts the file back, each time
        /// dropping the cached settings.
        /// </summary>
        public static void WithoutSettingsFile(Action calls)
        {
            var path = Path.Combine(Root, "src/App_Data/Settings/Settings.json");
            // The text is kept in memory so the finally block can write it back even when the
            // calls throw.
            var saved = File.ReadAllText(path);
            File.Delete(path);
            // Without dropping the cache, the app could keep serving the settings it read before
            // the file was deleted.
            Send(HttpMethod.Get, "api/administration/deletecacheitem?key=settings_dordevio");
            try
            {
                calls();
            }
            finally
            {
                // Writing the file back is not enough on its own: the cache is dropped again so
                // later tests do not get the app's cached result from the time the file was
                // missing.
                File.WriteAllText(path, saved);
                Send(HttpMethod.Get, "api/administration/deletecacheitem?key=settings_dordevio");
            }
        }

        /// <summary>
        /// Saves module settings that integrate the course-management instance 7, through the app.
        /// </summary>
        public static void SaveIntegration()
        {
            // The property names are sent exactly as written here. ProjectAndSettingsJobTests
            // expects the saved file to hold a categoryMetaDateName field that this object does
            // not send.
            var settings = new { enableServerSideCache = true, sitesWithIntegration = new[] { new { instanceId = 7, instanceName = "Courses", signupRoleName = "W365CM_Participants", cancelledRoleName = "Cancelled", defaultPageUrl = "/Sider/course.aspx?course=" } } };
            // The default status check requires 200, so a failed save stops the calling test here.
            Send(HttpMethod.Post, "api/wcmStartersettings/DordeVio?" + Query(), settings);
        }
    }
}
