/*
 * Starts the web application by installing the dependency resolver and routes, and when it ends
 * shuts the shared simulation manager down.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Dramevan.Web.Helpers;
using Unity;

namespace Dramevan.Web
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            Bootstrapper.Initialise();
            // Requests for .svc paths skip MVC routing and go to the services.
            RouteTable.Routes.IgnoreRoute("{resource}.svc/{*pathInfo}");
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "ParticipantRole", action = "Index", id = UrlParameter.Optional });
        }

        protected void Application_End()
        {
            Bootstrapper.Container.Resolve<ISimulationManager>().Shutdown();
        }
    }
}
