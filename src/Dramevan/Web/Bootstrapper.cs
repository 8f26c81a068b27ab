using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Dramevan.Repositories;
using Dramevan.Repositories.Interfaces;
using Dramevan.Web.Helpers;
using Unity;

namespace Dramevan.Web
{
    /// <summary>
    /// The program's parts, joined: the services' parameterless constructors and MVC's controllers
    /// take them from Container.
    /// </summary>
    public static class Bootstrapper
    {
        public static readonly IUnityContainer Container = BuildUnityContainer();

        public static void Initialise()
        {
            DependencyResolver.SetResolver(new UnityDependencyResolver());
        }

        private static IUnityContainer BuildUnityContainer()
        {
            var container = new UnityContainer();
            container.RegisterType<IUnitOfWork, UnitOfWork>();
            container.RegisterSingleton<ISimulationManager, SimulationManager>();
            container.RegisterSingleton<ICameraManager, avs.CameraManager>();
            return container;
        }

        /// <summary>
        /// Controllers (and other classes) are built by the container; an interface that it does
        /// not hold is left to MVC's own default.
        /// </summary>
        private class UnityDependencyResolver : IDependencyResolver
        {
            public object GetService(Type serviceType)
            {
                return serviceType.IsAbstract && !Container.IsRegistered(serviceType) ? null : Container.Resolve(serviceType);
            }

            public IEnumerable<object> GetServices(Type serviceType)
            {
                return Container.ResolveAll(serviceType);
            }
        }
    }
}
