/*
 * Starts the Web API application, routing requests to controller actions by their attribute
 * routes.
 */
using System.Web;
using System.Web.Http;

namespace DordeVio
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(config => config.MapHttpAttributeRoutes());
        }
    }
}
