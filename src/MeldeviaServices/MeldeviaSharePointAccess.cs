using System.Net.Http;

namespace DordeVio.MeldeviaServices
{
    /// <summary>
    /// The SharePoint site a request is about and the caller's token to reach it with.
    /// </summary>
    public class MeldeviaSharePointAccess
    {
        public string SPHostUrl { get; }
        public string AccessToken { get; }

        public MeldeviaSharePointAccess(HttpRequestMessage request)
        {
            SPHostUrl = Utils.GetSPHostUrl(request);
            AccessToken = Utils.GetSessionId(request);
        }
    }
}
