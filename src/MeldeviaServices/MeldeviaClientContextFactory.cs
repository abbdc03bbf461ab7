using Briretro.SharePoint;
using DordeVio.Caching;
using DordeVio.MeldeviaServices.Domain;
using Microsoft.SharePoint.Client;

namespace DordeVio.MeldeviaServices
{
    /// <summary>
    /// Builds SharePoint client contexts, either with the app's tenant admin account or with the
    /// caller's own token.
    /// </summary>
    public class MeldeviaClientContextFactory
    {
        public ClientContext GetAppOnlyClientContext(string url)
        {
            var accessToken = new ClientContextManager(LoggerManager.Instance, CacheManager.Instance).GetTenantAdminAccessToken();
            return TokenHelper.GetClientContextWithAccessToken(url, accessToken);
        }

        public ClientContext GetClientContext(string spHostUrl, MeldeviaSharePointAccess access)
        {
            return TokenHelper.GetClientContextWithAccessToken(spHostUrl, access.AccessToken);
        }
    }
}
