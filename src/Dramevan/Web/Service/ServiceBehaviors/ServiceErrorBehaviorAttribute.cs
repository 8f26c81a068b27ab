/*
 * Lets a service class name its error handler type in an attribute. When the host opens, WCF
 * checks the type in Validate, then creates the handler and attaches it in ApplyDispatchBehavior.
 * RestServiceHostFactory copies the attribute into the host's behaviors.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Dramevan.Web.Service.ServiceBehaviors
{
    /// <summary>
    /// Puts an error handler of the given type on each of the service's channel dispatchers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceErrorBehaviorAttribute : Attribute, IServiceBehavior
    {
        private readonly Type _errorHandlerType;

        public ServiceErrorBehaviorAttribute(Type errorHandlerType)
        {
            _errorHandlerType = errorHandlerType;
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // A null type also fails this check, since IsAssignableFrom(null) returns false.
            if (!typeof(IErrorHandler).IsAssignableFrom(_errorHandlerType))
            {
                throw new ArgumentException(_errorHandlerType + " is not an IErrorHandler");
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
            // An error handler needs no binding parameters.
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // The handler type needs a public parameterless constructor; one instance serves every
            // dispatcher, so it must tolerate concurrent calls.
            var errorHandler = (IErrorHandler)Activator.CreateInstance(_errorHandlerType);
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
            {
                dispatcher.ErrorHandlers.Add(errorHandler);
            }
        }
    }
}
