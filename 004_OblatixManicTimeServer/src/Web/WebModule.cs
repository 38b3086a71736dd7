/*
 * Registers the web services with Autofac: one task runner for the whole container, and one
 * service registry, request state and URL helper per lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server.Web.ScopedTasks;

namespace Oblatix.ManicTime.Server.Web;

public class WebModule : Module
{
    #region Instance Methods
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<AutofacLifetimeScopeTaskRunner>().As<IScopedTaskRunner>().SingleInstance();
        builder.RegisterType<AutofacServiceRegistry>().As<IServiceRegistry>().InstancePerLifetimeScope();
        builder.RegisterType<RequestState>().As<IRequestState>().InstancePerLifetimeScope();
        builder.RegisterType<UrlHelper>().InstancePerLifetimeScope();
    }
    #endregion
}
