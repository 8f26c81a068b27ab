using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Dramevan.Web.Service.ServiceBehaviors;

namespace Dramevan.Web.Service
{
    /// <summary>
    /// The .svc files' host factory, for what Mono's configuration does not do: the service
    /// class's ServiceErrorBehavior is added to the host's description, and the REST endpoints
    /// answer in JSON.
    /// </summary>
    public class RestServiceHostFactory : ServiceHostFactory
    {
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            Type serviceType = typeof(RestServiceHostFactory).Assembly.GetType(constructorString, true);
            var host = new ServiceHost(serviceType, baseAddresses);
            foreach (var behavior in serviceType.GetCustomAttributes(typeof(ServiceErrorBehaviorAttribute), true).Cast<IServiceBehavior>())
            {
                host.Description.Behaviors.Add(behavior);
            }
            foreach (var webHttp in host.Description.Endpoints.SelectMany(endpoint => endpoint.Behaviors.OfType<WebHttpBehavior>()))
            {
                webHttp.DefaultOutgoingResponseFormat = WebMessageFormat.Json;
            }
            return host;
        }
    }
}
