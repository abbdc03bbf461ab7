/*
 * Sends noticeboard operations, plus one business-app site lookup, through the MeldeviaService
 * GET, POST, PUT and DELETE helpers. Older methods call /api/meldevia/noticeboard/... and return
 * PrincipalDto, bool or channel results, while V1 methods call /noticeboard/V1/... and return
 * ResultsDtoV1. Some methods send the project-admin token from getMeldeviaProjectUserToken and
 * others send an empty string. Both view-creation methods go through createNbView, which turns a
 * GUID string into a fixed web-part ViewDto and posts it.
 */
using DordeVio.Caching;
using DordeVio.Integration.Objects;
using DordeVio.MeldeviaServices;
using DordeVio.MeldeviaServices.Domain;
using DordeVio.MeldeviaServices.Objects;

namespace DordeVio.Integration.Services
{
    /// <summary>
    /// Methods without V1 in the name do not always call unversioned endpoints, so check each URL
    /// before changing one.
    /// </summary>
    public class NoticeboardService
    {
        private readonly ILogger logger;
        private readonly ICache caching;
        private readonly MeldeviaService meldeviaService;
        private readonly ClientContextManager ctxMng;

        public NoticeboardService(ILogger logger, ICache caching, MeldeviaService meldeviaService)
        {
            this.logger = logger;
            this.caching = caching;
            this.meldeviaService = meldeviaService;
            ctxMng = new ClientContextManager(logger, caching);
        }

        /// <summary>
        /// Sends the same endpoint with the same token rule as
        /// MeldeviaBusinessAppService.GetMeldeviaBusinessAppSite.
        /// </summary>
        public SiteResult GetMeldeviaBusinessAppSite(int siteId, bool asAdmin)
        {
            var endpointUrl = $"/api/meldevia/businessapp/v2/sites/{siteId}/";
            var bodyObj = new { };

            string userToken = getMeldeviaProjectUserToken(asAdmin);

            return meldeviaService.MeldeviaEndpointGet<SiteResult, dynamic>(endpointUrl, bodyObj, userToken);
        }

        /// <summary>
        /// Posts to the unversioned views path with the admin token; viewId must parse as a GUID.
        /// </summary>
        public ViewDto CreateNbView(string viewId)
        {
            var serviceUrl = "/api/meldevia/noticeboard/views/";
            var userToken = getMeldeviaProjectUserToken(true);
            return createNbView(serviceUrl, viewId, userToken);
        }

        /// <summary>
        /// Sends an empty token and puts viewId into the path unparsed, so a string that is not a
        /// GUID still produces a request here.
        /// </summary>
        public ViewDto GetNbView(string viewId)
        {
            var serviceUrl = $"/api/meldevia/noticeboard/views/{viewId}/";
            return meldeviaService.MeldeviaEndpointGet<ViewDto, dynamic>(serviceUrl, new { }, "");
        }

        /// <summary>
        /// Matches CreateNbView except for the V1 path.
        /// </summary>
        public ViewDto CreateNbViewV1(string viewId)
        {
            var serviceUrl = "/api/meldevia/noticeboard/V1/views/";
            var userToken = getMeldeviaProjectUserToken(true);
            return createNbView(serviceUrl, viewId, userToken);
        }

        public ResultsDtoV1 CreateSpSiteChannelV1(ChannelDtoV1 channelDto)
        {
            var url = "/api/meldevia/noticeboard/V1/channels/";
            return meldeviaService.MeldeviaEndpointPost<ResultsDtoV1, ChannelDtoV1>(url, channelDto, "");
        }

        /// <summary>
        /// The bool add itself is the PUT body, not a wrapping object, and the token is empty.
        /// </summary>
        public ResultsDtoV1 SetChannelVisibilityV1(int channelSetId, int channelId, bool add)
        {
            var url = $"/api/meldevia/noticeboard/V1/channelsets/{channelSetId}/channels/{channelId}/actions/setlimited/";
            return meldeviaService.MeldeviaEndpointPut<ResultsDtoV1, dynamic>(url, add, "");
        }

        /// <summary>
        /// Posts an empty body with the admin token and returns the bool from the response.
        /// </summary>
        public bool SetChannelVisibility(int channelSetId, int channelId, bool add)
        {
            // /api/meldevia/noticeboard/channelSets/{channelSetId}/channels/{channelId}/visible/
            var serviceUrl =
                $"/api/meldevia/noticeboard/channelSets/{channelSetId}/channels/{channelId}/visible/";
            var userToken = getMeldeviaProjectUserToken(true);
            return meldeviaService.MeldeviaEndpointPost<bool, dynamic>(serviceUrl, new { }, userToken);
        }

        /// <summary>
        /// Sends an empty token, with the principal as the POST body.
        /// </summary>
        public ResultsDtoV1 AddMandatoryPrincipalsV1(int channelSetId, int channelId, PrincipalDtoV1 principal)
        {
            var url = $"/api/meldevia/noticeboard/V1/channelsets/{channelSetId}/channels/{channelId}/mandatoryprincipals/";
            return meldeviaService.MeldeviaEndpointPost<ResultsDtoV1, dynamic>(url, principal, "");
        }

        /// <summary>
        /// Sends an empty token, whereas AddReadPrincipalToChannelV1 sends the admin token.
        /// </summary>
        public ResultsDtoV1 AddWritePrincipalToChannelV1(int channelId, PrincipalDtoV1 principal)
        {
            var url = $"/api/meldevia/noticeboard/V1/channels/{channelId}/writePrincipal/";
            return meldeviaService.MeldeviaEndpointPost<ResultsDtoV1, dynamic>(url, principal, "");
        }

        public PrincipalDto AddWritePrincipalToChannel(int channelId, PrincipalDto principal)
        {
            // /api/meldevia/noticeboard/channels/{channelId}/writePrincipal/
            var serviceUrl = $"/api/meldevia/noticeboard/channels/{channelId}/writePrincipal/";
            var userToken = getMeldeviaProjectUserToken(true);
            return meldeviaService.MeldeviaEndpointPost<PrincipalDto, dynamic>(serviceUrl, principal, userToken);
        }

        public ResultsDtoV1 AddReadPrincipalToChannelV1(int channelId, PrincipalDtoV1 principal)
        {
            var url = $"/api/meldevia/noticeboard/V1/channels/{channelId}/readPrincipal/";
            var userToken = getMeldeviaProjectUserToken(true);
            return meldeviaService.MeldeviaEndpointPost<ResultsDtoV1, dynamic>(url, principal, userToken);
        }

        public PrincipalDto AddReadPrincipalToChannel(int channelId, PrincipalDto principal)
        {
            // /api/meldevia/noticeboard/channels/{channelId}/readPrincipal/
            var serviceUrl = $"/api/meldevia/noticeboard/channels/{channelId}/readPrincipal/";
            var userToken = getMeldeviaProjectUserToken(true);
            return meldeviaService.MeldeviaEndpointPost<PrincipalDto, dynamic>(serviceUrl, principal, userToken);
        }

        /// <summary>
        /// Despite its unversioned name, this calls the V1 writePrincipal path with principalId in
        /// the URL, an empty body and the admin token.
        /// </summary>
        public bool RemoveWritePrincipalFromChannel(int channelId, int principalId)
        {
            var url = $"/api/meldevia/noticeboard/V1/channels/{channelId}/writePrincipal/{principalId}/";
            var userToken = getMeldeviaProjectUserToken(true);
            return meldeviaService.MeldeviaEndpointDelete<bool, dynamic>(url, new { }, userToken);
        }

        /// <summary>
        /// Mirrors RemoveWritePrincipalFromChannel on the readPrincipal path.
        /// </summary>
        public bool RemoveReadPrincipalFromChannel(int channelId, int principalId)
        {
            var url = $"/api/meldevia/noticeboard/V1/channels/{channelId}/readPrincipal/{principalId}/";
            var userToken = getMeldeviaProjectUserToken(true);
            return meldeviaService.MeldeviaEndpointDelete<bool, dynamic>(url, new { }, userToken);
        }

        /// <summary>
        /// Sends the same GET as GetChannelsWithoutRights, with the same URL, type and empty token.
        /// </summary>
        public ResultsDtoV1 GetChannelsV1()
        {
            var serviceUrl = "/api/meldevia/noticeboard/V1/channels/";
            return meldeviaService.MeldeviaEndpointGet<ResultsDtoV1, dynamic>(serviceUrl, new { }, "");
        }


        /// <summary>
        /// Only this method calls the unversioned WithoutRights path; its result type is
        /// GetChannelsResult, not ResultsDtoV1.
        /// </summary>
        public GetChannelsResult GetChannels()
        {
            var serviceUrl = "/api/meldevia/noticeboard/channels/WithoutRights/";
            return meldeviaService.MeldeviaEndpointGet<GetChannelsResult, dynamic>(serviceUrl, new { }, "");
        }

        public ResultsDtoV1 GetChannelsWithoutRights()
        {
            var serviceUrl = "/api/meldevia/noticeboard/V1/channels/";
            return meldeviaService.MeldeviaEndpointGet<ResultsDtoV1, dynamic>(serviceUrl, new { }, "");
        }


        private string getNbUserToken(bool asAdmin)
        {
            if (asAdmin)
                return ctxMng.GetNoticeboardAdminAccessToken("");

            return "";
        }

        /// <summary>
        /// asAdmin true returns the project-admin token and false returns "", which is the same
        /// rule as getUserToken in MeldeviaBusinessAppService.
        /// </summary>
        private string getMeldeviaProjectUserToken(bool asAdmin)
        {
            if (asAdmin)
                return ctxMng.GetMeldeviaProjectAdminAccessToken("");

            return "";
        }

        /// <summary>
        /// Builds the same view settings for both API versions: device "Webpart", 5 items per page,
        /// up to 10 pages, selection "All", no archive URL, and relative template paths. Only the
        /// URL and token come from the caller.
        /// </summary>
        private ViewDto createNbView(string endPointUrl, string viewId, string userToken)
        {
            // Guid.Parse throws FormatException for a string that is not a GUID and
            // ArgumentNullException for null, both before any request is sent.
            var id = System.Guid.Parse(viewId);
            var viewDto = new ViewDto
            {
                Id = id,
                DeviceIdentifier = "Webpart",
                ExtendedProperties = new ExtendedProperties
                {
                    itemsPerPage = 5,
                    maxNumberOfPages = 10,
                    defaultSelection = "All",
                    archiveUrl = null,
                    overviewTemplate = "Noticeboard/Templates/ViewTemplates/Webpart/Overview/default.html",
                    showItemTemplate = "Noticeboard/Templates/ViewTemplates/Webpart/ShowItem/default.html"
                }
            };

            // Returns the ViewDto deserialized from the POST response, not the one built above.
            return meldeviaService.MeldeviaEndpointPost<ViewDto, ViewDto>(endPointUrl, viewDto, userToken);
        }
    }
}
