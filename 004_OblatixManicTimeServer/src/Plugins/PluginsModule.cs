/*
 * Registers the plugin services in Autofac as single instances shared across all requests.
 */
using Autofac;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Infrastructure;

namespace Oblatix.ManicTime.Server.Plugins;

public class PluginsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PluginStaticFileRootProvider>().SingleInstance();
        builder.RegisterType<PluginFileProvider>().SingleInstance();
        // Exposed as itself, so callers can reach NotifyChanged, and as
        // IActionDescriptorChangeProvider, so MVC subscribes to its change tokens.
        builder.RegisterType<PluginActionDescriptorChangeProvider>().AsSelf().As<IActionDescriptorChangeProvider>().SingleInstance();
        builder.RegisterType<ConnectionRegistry>().SingleInstance();
        builder.RegisterType<IE>().SingleInstance();
        // The plug-ins' single instances read the request from the root container.
        builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
    }
}
