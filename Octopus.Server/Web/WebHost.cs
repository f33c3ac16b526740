using System;
using System.Linq;
using Autofac;
using Autofac.Features.ResolveAnything;
using Octopus.Platform.Documents.Communications;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Web;
using Octopus.Platform.Web.Api;
using Octopus.Platform.Web.Security;
using Octopus.Shared.Configuration;
using Pipefish.Transport;
using Raven.Client;

namespace Octopus.Server.Web
{
    /// <summary>
    /// The container the API's requests are served from: the document store with a session per
    /// request, the mapper, the event store, the master key encryption, the web portal's settings,
    /// the principal cache, and every ApiDefinition of the loaded assemblies.
    /// </summary>
    public static class WebHost
    {
        public static IContainer CreateContainer(IDocumentStore store, IMasterKeyEncryption encryption, IDistributionStatus distributionStatus, WebPortalConfiguration webPortal)
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(store).As<IDocumentStore>().ExternallyOwned();
            builder.Register(c => c.Resolve<IDocumentStore>().OpenSession()).As<IDocumentSession>().InstancePerLifetimeScope();
            builder.RegisterInstance(encryption).As<IMasterKeyEncryption>();
            builder.RegisterInstance(distributionStatus).As<IDistributionStatus>();
            builder.RegisterInstance(webPortal);
            builder.RegisterType<ResourceMapper>().As<IResourceMapper>().SingleInstance();
            builder.RegisterType<EventStore>().As<IEventStore>().SingleInstance();
            builder.RegisterType<PrincipalCache>().AsSelf().As<IPrincipalCache>().SingleInstance();
            builder.Register(c => new Authenticator(c.Resolve<IDocumentSession>(), c.Resolve<PrincipalCache>(), webPortal.GuestLoginEnabled)).InstancePerLifetimeScope();

            var web = typeof(ApiDefinition).Assembly.GetName().Name;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && (a.GetName().Name == web || a.GetReferencedAssemblies().Any(r => r.Name == web))).ToArray();
            builder.RegisterAssemblyTypes(assemblies).Where(t => t.IsSubclassOf(typeof(ApiDefinition)) && !t.IsAbstract).As<ApiDefinition>().SingleInstance();
            builder.RegisterAssemblyTypes(assemblies).AsClosedTypesOf(typeof(FluentValidation.IValidator<>)).SingleInstance();
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource());
            return builder.Build();
        }
    }

    /// <summary>
    /// A machine's connection as the Secure TCP server sees it, from the machine's space.
    /// </summary>
    public class DistributionStatus : IDistributionStatus
    {
        readonly IDistributor distributor;

        public DistributionStatus(IDistributor distributor)
        {
            this.distributor = distributor;
        }

        public ConnectionStatus GetConnectionStatus(Machine machine)
        {
            ConnectionStatus status;
            if (machine.Squid != null && distributor.TryGetConnectionStatus(machine.Squid, out status))
                return status;
            return new ConnectionStatus("Unknown", "The machine has no connection to this server.", 0, 0, null, null, null);
        }
    }
}
