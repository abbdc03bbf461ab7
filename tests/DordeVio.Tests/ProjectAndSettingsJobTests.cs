/*
 * Calls the Graph, project and starter-settings endpoints over HTTP through App. The tests check
 * the replies, the state recorded at MeldeviaUrl and the settings file on disk. Tests that start
 * processes use a new Guid each time, so Single can pick out this test's entry among those left by
 * other tests. Several tests save settings, so they share the settings file and the app's settings
 * cache with WebhookJobTests.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordeVio.Tests
{
    /// <summary>
    /// The api/Graph, api/wizdomproject and api/wcmStartersettings jobs, called over HTTP.
    /// </summary>
    public class ProjectAndSettingsJobTests
    {
        [Fact]
        public void SuggestedPeopleComeFromGraph()
        {
            var people = App.Get<JArray>("api/Graph/SuggestedPeople?userPrincipalName=ann@contoso.example");
            // The order is kept exactly as returned, which the indexed checks below rely on.
            Assert.Equal(new[] { "Bob", "Carl" }, people.Select(p => (string)p["PreferredName"]));
            // The account name carries a claims prefix in front of the login, while WorkEmail
            // holds the bare login.
            Assert.Equal("i:0#.f|membership|bob@contoso.example", (string)people[0]["AccountName"]);
            Assert.Equal("bob@contoso.example", (string)people[0]["WorkEmail"]);
            Assert.Equal("+45 1000", (string)people[0]["WorkPhone"]);
            Assert.Equal("+45 2000", (string)people[0]["MobilePhone"]);
            // A person with no work phone gets a JSON null, which the cast turns into a null
            // string.
            Assert.Null((string)people[1]["WorkPhone"]);
        }

        [Fact]
        public void CreateProjectAddsASiteAndStartsItsSharePointSite()
        {
            var processId = Guid.NewGuid();
            // The request asks for SiteTypeId 0, but the created site records SiteTypeId 4 on
            // instance 2. So the app sets these values itself rather than passing on the request's
            // own value. A 204 is expected.
            App.Send(HttpMethod.Post, $"api/wizdomproject/create/{processId}?{App.Query()}", new { SiteTypeId = 0, ExternalResources = new { SharePointSite = new { } } }, expected: HttpStatusCode.NoContent);

            var state = App.State();
            var provisioning = state["provisionings"].Single(p => (Guid)p["processId"] == processId);
            // The site is found by following the provisioning's siteId.
            var site = state["meldevia"]["sites"].Single(s => (int)s["id"] == (int)provisioning["siteId"]);
            Assert.Equal(2, (int)site["instance"]["id"]);
            Assert.Equal(4, (int)site["request"]["SiteTypeId"]);
        }

        [Fact]
        public void CreateSharePointSiteStartsProvisioningOfThatSite()
        {
            var processId = Guid.NewGuid();
            // The empty string body goes out as content typed as JSON with no content.
            App.Send(HttpMethod.Post, $"api/wizdomproject/spsite/101/{processId}?{App.Query()}", "", expected: HttpStatusCode.NoContent);
            Assert.Equal(101, (int)App.State()["provisionings"].Single(p => (Guid)p["processId"] == processId)["siteId"]);
        }

        [Fact]
        public void InstallMeldeviaStartsTheSiteCollectionInstall()
        {
            var processId = Guid.NewGuid();
            App.Send(HttpMethod.Post, $"api/wizdomproject/installwizdom/{processId}?url=https://contoso.sharepoint.com/sites/new&{App.Query()}", "", expected: HttpStatusCode.NoContent);
            Assert.Equal("https://contoso.sharepoint.com/sites/new", (string)App.State()["installs"].Single(i => (Guid)i["processId"] == processId)["url"]);
        }

        [Fact]
        public void InstanceIdIsTheInstanceUnderTheSharePointSite()
        {
            // An upper-cased host still resolves to instance 8. A URL below the default site's
            // path gives 0, so the lookup does not match a URL that is merely under the site's
            // path.
            Assert.Equal(8, App.Get<int>($"api/wizdomproject/instance/id?{App.Query("https://CONTOSO.sharepoint.com/sites/train")}"));
            Assert.Equal(7, App.Get<int>($"api/wizdomproject/instance/id?{App.Query()}"));
            Assert.Equal(0, App.Get<int>($"api/wizdomproject/instance/id?{App.Query("https://contoso.sharepoint.com/sites/courses/a")}"));
        }

        [Fact]
        public void ProjectInstancesAreListed()
        {
            var result = App.Get<JObject>($"api/wizdomproject/wizdomprojectinstances?{App.Query()}");
            // Single requires exactly one project instance in the reply.
            Assert.Equal(2, (int)result["Instances"].Single()["Id"]);
        }

        [Fact]
        public void CourseManagementInstancesAreListed()
        {
            var result = App.Get<JObject>($"api/wizdomproject/coursemanagementinstances?{App.Query()}");
            // The ids must appear in this order: 7, then 8.
            Assert.Equal(new[] { 7, 8 }, result["Instances"].Select(i => (int)i["Id"]));
        }

        [Fact]
        public void ProjectStatusIsTheProvisioningStatus()
        {
            var processId = Guid.NewGuid();
            App.Send(HttpMethod.Post, $"api/wizdomproject/spsite/100/{processId}?{App.Query()}", "", expected: HttpStatusCode.NoContent);
            // A process that was just started reports status 1.
            Assert.Equal(1, App.Get<int>($"api/wizdomproject/status/{processId}?{App.Query()}"));
            // An unknown process id gives a server error rather than a status value.
            App.Send(HttpMethod.Get, $"api/wizdomproject/status/{Guid.NewGuid()}?{App.Query()}", expected: HttpStatusCode.InternalServerError);
        }

        [Fact]
        public void AppSettingsNameTheSiteAndTheCurrentUser()
        {
            // The caller's token belongs to another user, yet the current user is resolved from
            // LoginName. CurrrentUser is spelled with three r's, matching the property in the
            // app's reply.
            var byLogin = App.Get<JObject>($"api/wcmStartersettings/DordeVio?{App.Query()}&LoginName=ann@contoso.example", "bob-token");
            Assert.Equal("Ann", (string)byLogin["CurrrentUser"]["DisplayName"]);
            Assert.Equal(App.CoursesUrl, (string)byLogin["SPHostUrl"]);
            Assert.True((bool)byLogin["ModuleSettings"]["enableServerSideCache"]);
            // A lookup by login is cached under "settings_currentuser:" followed by the login,
            // which getcacheinfo lists.
            Assert.Contains(App.Get<JArray>("api/administration/getcacheinfo"), i => (string)i["Key"] == "settings_currentuser:ann@contoso.example");

            // The login "undefined" falls back to the user of the bearer token.
            var byToken = App.Get<JObject>($"api/wcmStartersettings/DordeVio?{App.Query()}&LoginName=undefined", "bob-token");
            Assert.Equal("bob@contoso.example", (string)byToken["CurrrentUser"]["LoginName"]);

            // Settings are kept per module name, so saving Other leaves the DordeVio entry
            // unchanged.
            App.Send(HttpMethod.Post, $"api/wcmStartersettings/Other?{App.Query()}", new { enableServerSideCache = false });
            Assert.True((bool)App.Get<JObject>($"api/wcmStartersettings/DordeVio?{App.Query()}")["ModuleSettings"]["enableServerSideCache"]);
            Assert.False((bool)App.Get<JObject>($"api/wcmStartersettings/Other?{App.Query()}")["ModuleSettings"]["enableServerSideCache"]);
        }

        [Fact]
        public void SavedSettingsKeepTheIntegration()
        {
            App.SaveIntegration();
            var settings = App.Settings()["DordeVio"];
            Assert.Equal(7, (int)settings["sitesWithIntegration"][0]["instanceId"]);
            // SaveIntegration does not send this field, so the app fills it in when it saves.
            Assert.Equal("W365CM_TypeDescription", (string)settings["sitesWithIntegration"][0]["categoryMetaDateName"]);

            App.WithoutSettingsFile(() =>
            {
                // With no file, ModuleSettings comes back as a JSON null rather than an error. The
                // save that follows creates the file again.
                Assert.Equal(JTokenType.Null, App.Get<JObject>($"api/wcmStartersettings/DordeVio?{App.Query()}")["ModuleSettings"].Type);
                App.SaveIntegration();
                Assert.Equal(7, (int)App.Settings()["DordeVio"]["sitesWithIntegration"][0]["instanceId"]);
            });
        }

        [Fact]
        public void LastResetIsCachedByTheBrowser()
        {
            // Respond is used here because the check is on the Cache-Control header, not the body.
            var response = App.Respond(HttpMethod.Get, "api/wcmStartersettings/DordeVio/lastreset");
            Assert.Equal(TimeSpan.FromMinutes(15), response.Headers.CacheControl.MaxAge);
            Assert.Equal((DateTimeOffset)App.Settings()["DordeVio"]["cacheResetAt"], App.Get<DateTimeOffset>("api/wcmStartersettings/DordeVio/lastreset"));
            // A module that was never saved reports the default DateTimeOffset.
            Assert.Equal(default(DateTimeOffset), App.Get<DateTimeOffset>("api/wcmStartersettings/Unsaved/lastreset"));
        }

        [Fact]
        public void LastModifiedIsTheLastSave()
        {
            App.SaveIntegration();
            var modifiedAt = App.Get<DateTimeOffset>("api/wcmStartersettings/DordeVio/lastmodified");
            // The value must come from this save, less than a minute ago, not from an earlier one.
            Assert.True(DateTimeOffset.Now - modifiedAt < TimeSpan.FromMinutes(1));
            Assert.Equal((DateTimeOffset)App.Settings()["DordeVio"]["modifiedAt"], modifiedAt);
        }
    }
}
