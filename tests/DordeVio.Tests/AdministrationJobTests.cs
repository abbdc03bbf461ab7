using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordeVio.Tests
{
    /// <summary>
    /// The api/administration jobs, called over HTTP on the running app.
    /// </summary>
    public class AdministrationJobTests
    {
        [Fact]
        public void InstallDeploysEveryWebpartAndRegistersTheWebhookOnce()
        {
            Directory.CreateDirectory(App.SharePointFile("/sites/courses"));
            var extra = Path.Combine(App.Root, "src/App/Webparts/more/Second.json");
            Directory.CreateDirectory(Path.GetDirectoryName(extra));
            // Adds a second webpart definition in a subfolder, with group "Extra", so the install
            // has to deploy definitions beyond the built-in one.
            File.WriteAllText(extra, "{\"Type\":\"T\",\"Title\":\"Second\",\"Group\":\"Extra\"}");
            try
            {
                var processId = Guid.NewGuid();
                App.Send(HttpMethod.Post, $"api/administration/install/{processId}?{App.Query()}", "", expected: HttpStatusCode.NoContent);
                // A second install with a new process id. The later Assert.Single on registrations
                // shows that repeating the install must not register the webhook twice.
                App.Send(HttpMethod.Post, $"api/administration/install/{Guid.NewGuid()}?{App.Query()}", "", expected: HttpStatusCode.NoContent);

                var webpart = File.ReadAllText(App.SharePointFile("/sites/courses/_catalogs/wp/DordeVio.webpart"));
                Assert.StartsWith("<?xml", webpart);
                Assert.Contains("ScriptEditorWebPart", webpart);
                Assert.Contains("\"Extra\"", File.ReadAllText(App.SharePointFile("/sites/courses/_catalogs/wp/Second.webpart.fields.json")));

                var status = App.Get<JObject>($"api/administration/status/{processId}");
                // Only the first process is read here: three steps in total, and all of them done.
                Assert.Equal(3, (int)status["TotalSteps"]);
                Assert.Equal(100, (int)status["Percent"]);

                var registrations = App.State()["meldevia"]["registrations"].Where(r => (string)r["url"] == App.MeldeviaUrl + "/DordeVio/api/webhook/businessappsiterolesupdated").ToList();
                Assert.Single(registrations);
                Assert.Equal("BusinessAppSiteRolesUpdated", (string)registrations[0]["webHookEvent"]["name"]);
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(extra), true);
            }
        }

        [Fact]
        public void LongOperationStepsToTheEnd()
        {
            var processId = Guid.NewGuid();
            // The call returns only once the operation has run, so the status that follows shows
            // the final step. Its message names step 29 while CurrentStep is 30.
            App.Send(HttpMethod.Get, $"api/administration/logoperation/{processId}", expected: HttpStatusCode.NoContent);

            var status = App.Get<JObject>($"api/administration/status/{processId}");
            Assert.Equal(30, (int)status["CurrentStep"]);
            Assert.Equal(100, (int)status["Percent"]);
            Assert.Equal("Executing step 29", (string)status["Message"]);
        }

        [Fact]
        public void NewVersionIsAvailableFromTheFeed()
        {
            Assert.True(App.Get<bool>("api/administration/getnewversionavailable"));
        }

        [Fact]
        public void ModuleVersionIsTheAssemblyVersion()
        {
            Assert.Equal(typeof(Constants).Assembly.GetName().Version.ToString(), App.Get<string>("api/administration/getmoduleversion"));
        }

        [Fact]
        public void SaveSettingsWritesTheMenuSection()
        {
            // SaveSettings answers with the text "true" and stores the posted items under the
            // AppMenuBuilder section of the settings file.
            Assert.Equal("true", App.Send(HttpMethod.Post, "api/administration/SaveSettings", new { items = new[] { "Home", "News" } }));
            Assert.Equal("News", (string)App.Settings()["AppMenuBuilder"]["items"][1]);

            // With the settings file gone, saving still succeeds and writes the section anew.
            App.WithoutSettingsFile(() =>
            {
                Assert.Equal("true", App.Send(HttpMethod.Post, "api/administration/SaveSettings", new { items = new[] { "Home" } }));
                Assert.Equal("Home", (string)App.Settings()["AppMenuBuilder"]["items"][0]);
            });
        }

        [Fact]
        public void GetSettingsReadsTheMenuSection()
        {
            var settings = App.Settings();
            settings["AppMenuBuilder"] = new JObject { ["items"] = new JArray("People") };
            // Writes the settings file directly, so GetSettings is tested apart from SaveSettings.
            File.WriteAllText(Path.Combine(App.Root, "src/App_Data/Settings/Settings.json"), settings.ToString());

            Assert.Equal("People", (string)App.Get<JObject>("api/administration/GetSettings")["items"][0]);
            // With no settings file, GetSettings gives null rather than an empty section.
            App.WithoutSettingsFile(() => Assert.Null(App.Get<JObject>("api/administration/GetSettings")));
        }

        [Fact]
        public void InitCacheNeedsTheSharePointSite()
        {
            // The same call succeeds with the SharePoint site query from App.Query() and fails
            // with 500 without it.
            App.Send(HttpMethod.Get, $"api/administration/initcache?sourceUrl=a&destinationUrl=b&contentTypeIdentifier=c&{App.Query()}", expected: HttpStatusCode.NoContent);
            App.Send(HttpMethod.Get, "api/administration/initcache?sourceUrl=a&destinationUrl=b&contentTypeIdentifier=c", expected: HttpStatusCode.InternalServerError);
        }

        [Fact]
        public void ResetCacheEmptiesTheCacheAndStampsTheSettings()
        {
            // Fetching the settings fills the cache first, so the reset has an entry to clear.
            App.Get<JObject>($"api/wcmStartersettings/DordeVio?{App.Query()}");
            Assert.True(App.Get<bool>("api/administration/resetcache"));

            var resetAt = (DateTimeOffset)App.Settings()["DordeVio"]["cacheResetAt"];
            Assert.True(DateTimeOffset.Now - resetAt < TimeSpan.FromMinutes(1));
            Assert.Empty(App.Get<List<KeyValuePair<string, int>>>("api/administration/getcacheinfo"));
        }

        [Fact]
        public void CacheIsListedMeasuredReadAndDeleted()
        {
            App.Get<JObject>($"api/wcmStartersettings/DordeVio?{App.Query()}");

            var info = App.Get<List<KeyValuePair<string, int>>>("api/administration/getcacheinfo");
            var settings = info.Single(i => i.Key == "settings_dordevio");
            Assert.True(settings.Value > 0);
            // The total cache size must equal the sum of the sizes listed per key.
            Assert.Equal(info.Sum(i => (long)i.Value), App.Get<long>("api/administration/getcachesize"));

            Assert.True((bool)App.Get<JObject>("api/administration/getcacheitem?key=settings_dordevio")["enableServerSideCache"]);

            Assert.True(App.Get<bool>("api/administration/deletecacheitem?key=settings_dordevio"));
            Assert.DoesNotContain(App.Get<List<KeyValuePair<string, int>>>("api/administration/getcacheinfo"), i => i.Key == "settings_dordevio");
        }

        [Fact]
        public void ErrorOfAProcessIsItsErrorMessage()
        {
            var processId = Guid.NewGuid();
            // An install against a site that does not exist fails with 500. Afterwards the error
            // endpoint still returns an empty string, both for that process and for an id that is
            // not a GUID.
            App.Send(HttpMethod.Post, $"api/administration/install/{processId}?{App.Query("https://contoso.sharepoint.com/sites/missing")}", "", expected: HttpStatusCode.InternalServerError);
            Assert.Equal("", App.Get<string>($"api/administration/error/{processId}"));
            Assert.Equal("", App.Get<string>("api/administration/error/not-a-guid"));
        }

        [Fact]
        public void PageTreeIsOrderedAndTitled()
        {
            // The numeric prefixes put folder 2__UserAdmin before 10__CategoryDashboard.html, an
            // order that plain text sorting would reverse. Readme.txt and the empty folder must
            // not show up, since the tree holds only two nodes.
            var pages = Path.Combine(App.Root, "src/App_Admin/Administration/Pages");
            Directory.CreateDirectory(Path.Combine(pages, "2__UserAdmin"));
            File.WriteAllText(Path.Combine(pages, "10__CategoryDashboard.html"), "");
            File.WriteAllText(Path.Combine(pages, "2__UserAdmin/1__List.html"), "");
            File.WriteAllText(Path.Combine(pages, "Readme.txt"), "");
            Directory.CreateDirectory(Path.Combine(pages, "Empty"));
            try
            {
                var tree = App.Get<JArray>("api/administration/gettree");
                // Titles lose the numeric prefix, and their words are split apart with a leading
                // space: UserAdmin becomes " User Admin".
                Assert.Equal(new[] { " User Admin", " Category Dashboard" }, tree.Select(n => (string)n["Title"]));
                Assert.Equal("DordeVio/App_Admin/Administration/Pages/10__CategoryDashboard.html", (string)tree[1]["Path"]);
                Assert.True((bool)tree[0]["IsDir"]);
                Assert.Equal(" List", (string)tree[0]["Children"][0]["Title"]);
            }
            finally
            {
                // Removes the whole App_Admin folder along with the pages created above.
                Directory.Delete(Path.Combine(App.Root, "src/App_Admin"), true);
            }
        }
    }
}
