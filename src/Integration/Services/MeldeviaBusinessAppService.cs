/*
 * Turns business-app operations into relative /api/meldevia paths and sends each one through the
 * shared MeldeviaService GET, POST or DELETE helpers, along with a body and an access token. The
 * constructor builds a ClientContextManager from the same logger and cache, and every token comes
 * from it. Install calls use the tenant-admin token. Calls that ask for admin use the
 * project-admin token through getUserToken, and the rest send an empty string. Installing and
 * creating a SharePoint site both work in two steps: the caller starts the work with a processId
 * and then polls a status endpoint with that same id.
 */
using System;
using DordeVio.Caching;
using DordeVio.Integration.Objects;
using DordeVio.MeldeviaServices;
using DordeVio.MeldeviaServices.Domain;
using DordeVio.MeldeviaServices.Objects;

namespace DordeVio.Integration.Services
{
    /// <summary>
    /// Wraps the platform's business-app web API; each method builds one endpoint URL and passes it
    /// with a token to MeldeviaService.
    /// </summary>
    public class MeldeviaBusinessAppService
    {
        private readonly ILogger logger;
        private readonly ICache caching;
        private readonly MeldeviaService meldeviaService;
        /// <summary>
        /// Built inside the constructor rather than injected, so each service instance holds its
        /// own token provider.
        /// </summary>
        private readonly ClientContextManager ctxMng;

        /// <summary>
        /// Each value reaches a URL only through GetBusinessAppName, so a new value also needs a
        /// case in its switch.
        /// </summary>
        public enum BusinessApps
        {
            CourseManagement,
            ProjectSpace
        }

        /// <summary>
        /// Maps an enum value to its server-side name: CourseManagement gives "CourseManagement",
        /// and ProjectSpace gives "Project space", which contains a space and goes into the path as
        /// is.
        /// </summary>
        public string GetBusinessAppName(BusinessApps businessApp)
        {
            var name = "";

            switch (businessApp)
            {
                case BusinessApps.CourseManagement:
                    name = "CourseManagement";
                    break;

                case BusinessApps.ProjectSpace:
                    name = "Project space";
                    break;
            }

            // A value with no case, for example a cast such as (BusinessApps)5, leaves name as "",
            // so the method throws NotSupportedException instead of building a path with an empty
            // segment.
            if (string.IsNullOrWhiteSpace(name))
                throw new NotSupportedException("BusinessApps not supported");

            return name;
        }

        public MeldeviaBusinessAppService(ILogger logger, ICache caching, MeldeviaService meldeviaService)
        {
            this.logger = logger;
            this.caching = caching;
            this.meldeviaService = meldeviaService;
            ctxMng = new ClientContextManager(logger, caching);
        }

        /// <summary>
        /// Starts the install and returns without waiting; the caller keeps processId and polls
        /// InstallMeldeviaGetStatus with it.
        /// </summary>
        public void InstallMeldevia(string siteCollectionUrl, Guid processId)
        {
            // /api/meldevia/365/sitecollections/install?url={0}&processId={1}
            var serviceUrl = $"/api/meldevia/365/sitecollections/install?url={siteCollectionUrl}&processId={processId}";
            // Uses the tenant-admin token, not getUserToken, and passes the empty-string argument
            // unchanged.
            var accessToken = ctxMng.GetTenantAdminAccessToken("");
            // The values are interpolated without URL encoding, so characters such as & in
            // siteCollectionUrl would be read as query syntax. The response is typed dynamic and
            // thrown away.
            meldeviaService.MeldeviaEndpointPost<dynamic, dynamic>(serviceUrl, new { }, accessToken);
        }

        /// <summary>
        /// Takes the processId that was given to InstallMeldevia and returns the deserialized GET
        /// response for that process.
        /// </summary>
        public SitecollectionInstallationStatus InstallMeldeviaGetStatus(Guid processId)
        {
            // /api/meldevia/365/sitecollections/install/status/?processId={0}
            var serviceUrl = $"/api/meldevia/365/sitecollections/install/status/?processId={processId}";
            var accessToken = ctxMng.GetTenantAdminAccessToken("");
            return meldeviaService.MeldeviaEndpointGet<SitecollectionInstallationStatus, dynamic>(serviceUrl, new { }, accessToken);
        }

        /// <summary>
        /// The name goes into the path, for example
        /// /api/meldevia/businessapp/v2/apps/CourseManagement/instances. This call sends an empty
        /// token and never an admin token.
        /// </summary>
        public BusinessAppResult GetBusinessAppInstances(BusinessApps businessApp)
        {
            var baName = GetBusinessAppName(businessApp);
            var endPointUrl = $"/api/meldevia/businessapp/v2/apps/{baName}/instances";

            return meldeviaService.MeldeviaEndpointGet<BusinessAppResult, dynamic>(endPointUrl, new { }, "");
        }

        /// <summary>
        /// Pages with take and skip as given; for example, take=20 and skip=40 asks for the third
        /// page of 20. With asAdmin false the request carries an empty token.
        /// </summary>
        public SitesResult GetMeldeviaBusinessAppSites(int instanceID, int take, int skip, bool asAdmin)
        {
            var endpointUrl = $"/api/meldevia/businessapp/v2/instances/{instanceID}/me/sites/?take={take}&skip={skip}";
            var bodyObj = new {};

            string userToken = getUserToken(asAdmin);

            return meldeviaService.MeldeviaEndpointGet<SitesResult, dynamic>(endpointUrl, bodyObj, userToken);
        }

        public SiteResult GetMeldeviaBusinessAppSite(int siteId, bool asAdmin)
        {
            var endpointUrl = $"/api/meldevia/businessapp/v2/sites/{siteId}/";
            var bodyObj = new { };

            string userToken = getUserToken(asAdmin);

            return meldeviaService.MeldeviaEndpointGet<SiteResult, dynamic>(endpointUrl, bodyObj, userToken);
        }

        /// <summary>
        /// Always sends the project-admin token. Returns the new SiteId, or 0 when the response is
        /// null, so 0 is the only failure signal a caller gets.
        /// </summary>
        public int CreateMeldeviaProjectV2(int instanceId, MeldeviaProject meldeviaProject)
        {
            var endPointUrl = $"/api/meldevia/businessapp/v2/instances/{instanceId}/sites";
            var userToken = getUserToken(true);

            var result = meldeviaService.MeldeviaEndpointPost<CreateMeldeviaProjectResult, MeldeviaProject>(endPointUrl, meldeviaProject, userToken);
            if (result != null)
                return result.SiteId;

            return 0;
        }

        /// <summary>
        /// Holds the deserialized POST response; CreateMeldeviaProjectV2 reads only SiteId from it.
        /// </summary>
        public class CreateMeldeviaProjectResult
        {
            public int SiteId { get; set; }
        }

        public class CreateSharePointSiteResult
        {
            public Guid SharePointWebId { get; set; }
            public int Status { get; set; }
            public string Url { get; set; }
        }

        /// <summary>
        /// The POST body that carries the processId; GetCreateSharePointSiteStatus is later polled
        /// with that same id.
        /// </summary>
        public class CreateSharePointCommand
        {
            public Guid ProcessId { get; set; }
        }

        /// <summary>
        /// Sends an empty token and returns the deserialized response unchecked, so a caller may
        /// receive null.
        /// </summary>
        public CreateSharePointSiteResult CreateSharePointSite(int siteId, Guid processId)
        {
            var url = $"/api/meldevia/businessapp/v2/sites/{siteId}/Actions/CreateSharePointSite";

            var command = new CreateSharePointCommand
            {
                ProcessId = processId
            };
            var result = meldeviaService.MeldeviaEndpointPost<CreateSharePointSiteResult, CreateSharePointCommand>(url, command, "");

            return result;
        }

        /// <summary>
        /// Sends the admin token. result.IsSend is read with no null check, so a null response
        /// throws NullReferenceException here.
        /// </summary>
        public bool ResendSignupCalInvite(Guid sharePointSiteId, string detailPageUrl, string loginName, string emailTemplate, string calendarTemplate)
        {
            var url = $"/api/meldevia/coursemanagement/v1/courses/{sharePointSiteId}/Actions/SendCalendarInvitation/";
            var admin = getUserToken(true);
            var command = new SendCalendarMessage.Command { LoginName = loginName, DetailsPageUrl = detailPageUrl, EmailTemplatePath = emailTemplate, CalendarTemplatePath = calendarTemplate };

            var result = meldeviaService.MeldeviaEndpointPost<SendCalendarMessage.Result, SendCalendarMessage.Command>(url, command, admin);
            return result.IsSend;
        }

        /// <summary>
        /// Matches ResendSignupCalInvite except for the SendCalendarCancellation action; building
        /// the token before or after the command has the same effect.
        /// </summary>
        public bool ResendCancelSignupCalInvite(Guid sharePointSiteId, string detailPageUrl, string loginName, string emailTemplate, string calendarTemplate)
        {
            var url = $"/api/meldevia/coursemanagement/v1/courses/{sharePointSiteId}/Actions/SendCalendarCancellation/";
            var command = new SendCalendarMessage.Command { LoginName = loginName, DetailsPageUrl = detailPageUrl, EmailTemplatePath = emailTemplate, CalendarTemplatePath = calendarTemplate };
            var admin = getUserToken(true);

            var result = meldeviaService.MeldeviaEndpointPost<SendCalendarMessage.Result, SendCalendarMessage.Command>(url, command, admin);
            return result.IsSend;
        }

        /// <summary>
        /// Returns the status as a bare int for the processId given to CreateSharePointSite, and
        /// sends an empty token.
        /// </summary>
        public int GetCreateSharePointSiteStatus(Guid processId)
        {
            var url = $"/api/meldevia/templateManager/SiteProvisioning/status/{processId}";

            return meldeviaService.MeldeviaEndpointGet<int, dynamic>(url, new { }, "");
        }


        /// <summary>
        /// The response is typed IHttpActionResult and discarded, so the caller gets no success
        /// value.
        /// </summary>
        public void AddPrincipalToRole(int siteId, int roleId, PrincipalDto principal)
        {
            // /meldevia/businessapp/v2/sites/{id}/Roles/{id}/Principals
            var serviceUrl = $"/api/meldevia/businessapp/v2/sites/{siteId}/Roles/{roleId}/Principals";
            var userToken = getUserToken(true);
            meldeviaService.MeldeviaEndpointPost<System.Web.Http.IHttpActionResult, PrincipalDto>(serviceUrl, principal, userToken);
        }

        public void RemovePrincipalFromRole(int siteId, int roleId, int principalId)
        {
            // /meldevia/businessapp/v2/sites/{id}/Roles/{id}/Principals/{id}
            var serviceUrl = $"/api/meldevia/businessapp/v2/sites/{siteId}/Roles/{roleId}/Principals/{principalId}";
            var userToken = getUserToken(true);
            // principalId is sent twice, in the path and as the DELETE body.
            meldeviaService.MeldeviaEndpointDelete<System.Web.Http.IHttpActionResult, int>(serviceUrl, principalId, userToken);
        }

        /// <summary>
        /// asAdmin true gives the project-admin token and false gives "", so every non-admin call
        /// in this class sends an empty token.
        /// </summary>
        private string getUserToken(bool asAdmin)
        {
            var userToken = "";
            if (asAdmin)
                userToken = ctxMng.GetMeldeviaProjectAdminAccessToken("");

            return userToken;
        }
    }
}
