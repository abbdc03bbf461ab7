using System.Web;

namespace DordeVio
{
    /// <summary>
    /// Interface for the request logger.
    /// </summary>
    public interface IRequestLogger
    {
        /// <summary>
        /// Paired calls around a request; both take the same current HttpContext.
        /// </summary>
        void BeginRequest(HttpContext context);
        void EndRequest(HttpContext context);
    }
}
