/*
 * Posts webhook payloads to the app the way the platform calls it. The tests then check the state
 * recorded at MeldeviaUrl, files in the SharePoint folder tree, or lines in the app's log. Effects
 * that a background job produces are waited for with WaitFor or WaitForLog. Those checked straight
 * after the post are finished by the time the request returns. The post helper expects 204 even
 * for payloads the app rejects, so rejections show up only in the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordeVio.Tests
{
    /// <summary>
    /// The api/webhook jobs, called over HTTP as the Meldevia platform calls them.
    /// </summary>
    public class WebhookJobTests
    {
        private static void post(string webhook, object args)
        {
            // A null args value is sent as an empty string body, which is how the "no args"
            // branches are reached.
            App.Send(HttpMethod.Post, $"api/webhook/{webhook}?{App.Query()}", args ?? "", expected: HttpStatusCode.NoContent);
        }

        private static string[] rolePrincipals(int siteId, int roleId)
        {
            // Single throws when the site or role is missing, so a bad id fails here rather than
            // returning an empty list.
            return App.State()["meldevia"]["sites"].Single(s => (int)s["id"] == siteId)["roles"].Single(r => (int)r["id"] == roleId)["principals"]
                .Select(p => (string)p["loginName"]).ToArray();
        }

        [Fact]
        public void MailSendingResendsInvitesAndLeavesTheCancelledRole()
        {
            // Saving the integration first provides the details page URL checked below.
            App.SaveIntegration();
            // One login is known to the directory and one is not, so both the success path and the
            // failure path run.
            var participants = new[] { new { PrincipalID = 11, LoginName = "ann@contoso.example" }, new { PrincipalID = 13, LoginName = "nobody@contoso.example" } };
            // Calendar sends are recorded under the site's web id, not its numeric id.
            var webId = (Guid)App.State()["meldevia"]["sites"].Single(s => (int)s["id"] == 101)["sharePointWebId"];
            post("courseManagementmailsending", new { ActionType = "Signup", SiteId = 101, ParticipantsToNotify = participants });

            // Waits until exactly two sends are recorded for this web id.
            App.WaitFor(() => App.State()["calendarSends"].Count(c => (Guid)c["courseId"] == webId) == 2, "two invitations");
            var sends = App.State()["calendarSends"].Where(c => (Guid)c["courseId"] == webId).ToList();
            Assert.All(sends, c => Assert.Equal("invitation", (string)c["kind"]));
            Assert.Equal("/Sider/course.aspx?course=", (string)sends[0]["detailsPageUrl"]);
            // The unknown login produces a logged failure rather than stopping the job.
            App.WaitForLog("Could not send original signup invite for siteID:101 for user:nobody@contoso.example");
            // The known participant must end up removed from role 4 on the site.
            App.WaitFor(() => !rolePrincipals(101, 4).Contains("ann@contoso.example"), "ann leaving the cancelled role");
        }

        [Fact]
        public void MailSendingEndsEarlyWithoutWork()
        {
            post("courseManagementmailsending", null);
            App.WaitForLog("CourseManagementMailSendingEvent called with no args!");
            post("courseManagementmailsending", new { ActionType = "mailParticipants", SiteId = 101 });
            App.WaitForLog("CourseManagementMailSendingEvent action:mailParticipants not supported!");
            post("courseManagementmailsending", new { ActionType = "cancel", SiteId = 4242 });
            // A site id with no participants gets a log line that includes the args.
            App.WaitForLog("called with no participantsToNotify. args:CourseManagementMailSendingEventArgs=> actionType:cancel siteId:4242");
        }

        [Fact]
        public void RolesUpdatedKeepsTheCancelledRoleTheMirrorOfSignup()
        {
            App.SaveIntegration();
            post("businessappsiterolesupdated", new { Action = "Add", RoleId = 1, SiteId = 100, Principal = new { PrincipalID = 11, LoginName = "ann@contoso.example" } });
            // The check runs straight after the post, so the role change must be finished by the
            // time the request returns. Adding to role 1 must not put the principal in role 2.
            Assert.DoesNotContain("ann@contoso.example", rolePrincipals(100, 2));

            post("businessappsiterolesupdated", new { Action = "Remove", RoleId = 1, SiteId = 100, Principal = new { PrincipalID = 12, LoginName = "bob@contoso.example", DisplayName = "Bob" } });
            // Removing from role 1 puts the principal into role 2.
            Assert.Contains("bob@contoso.example", rolePrincipals(100, 2));
        }

        [Fact]
        public void RolesUpdatedIgnoresWhatItDoesNotHandle()
        {
            post("businessappsiterolesupdated", null);
            App.WaitForLog("BusinessAppSiteRolesUpdated called with no args!");
            // An action other than the handled ones only logs and changes nothing.
            post("businessappsiterolesupdated", new { Action = "Move", RoleId = 1, SiteId = 100, Principal = new { PrincipalID = 11 } });
            App.WaitForLog("BusinessAppSiteRolesUpdated action:Move not supported!");
        }

        [Fact]
        public void InstalledInstallsTheModuleOnTheSite()
        {
            // The site folder is created first so the install has a site to write into.
            Directory.CreateDirectory(App.SharePointFile("/sites/fresh"));
            post("wizdominstalled", new { SiteUrl = "https://contoso.sharepoint.com/sites/fresh" });
            // The web part file must exist as soon as the post returns.
            Assert.True(File.Exists(App.SharePointFile("/sites/fresh/_catalogs/wp/DordeVio.webpart")));
            App.WaitForLog("The module is installed on https://contoso.sharepoint.com/sites/fresh!");
        }

        [Fact]
        public void SiteCreatedIsLogged()
        {
            post("wizdomsitecreated", new { ParentWebUrl = "https://contoso.sharepoint.com", SiteUrl = "https://contoso.sharepoint.com/sites/s1", CreatorLoginName = "ann@contoso.example", TemplateName = "Team" });
            // The logged line joins the app URL and host URL from the query with the payload's
            // fields.
            App.WaitForLog($"MeldeviaSiteCreated. appUrl:{App.MeldeviaUrl} SPHostUrl:{App.CoursesUrl}. Args=> parentUrl:https://contoso.sharepoint.com siteUrl:https://contoso.sharepoint.com/sites/s1 created by:ann@contoso.example Template:Team");
        }

        [Fact]
        public void BusinessAppSharePointSiteCreatedIsLogged()
        {
            // The payload uses camelCase names, and the expected log values show they still bind.
            post("businessappsharepointsitecreated", new { siteUrl = "https://contoso.sharepoint.com/sites/s2", siteId = 55, creatorLoginName = "bob@contoso.example" });
            App.WaitForLog("BusinessAppSharePointSiteCreated. appUrl:http://127.0.0.1:5080 SPHostUrl:https://contoso.sharepoint.com/sites/courses. Args=> siteUrl:https://contoso.sharepoint.com/sites/s2 siteId:55 creatorLoginName:bob@contoso.example");
        }

        [Fact]
        public void BusinessAppSiteCreatedIsLogged()
        {
            post("businessappsitecreated", new { SiteId = 56 });
            // The expected line contains the literal values that MeldeviaUrl and CoursesUrl hold.
            App.WaitForLog("BusinessAppSiteCreated. appUrl:http://127.0.0.1:5080 SPHostUrl:https://contoso.sharepoint.com/sites/courses. Args=> SiteId:56");
        }
    }
}
