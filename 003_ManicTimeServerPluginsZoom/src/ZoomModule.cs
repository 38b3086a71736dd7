using Autofac;
using Autofac.Core;
using ManicTime.Server.Plugins.Zoom.Authentication;
using ManicTime.Server.Plugins.Zoom.Settings;
using Oblatix.ManicTime.Server.Plugins.Connections;

namespace ManicTime.Server.Plugins.Zoom;

/// <summary>The Zoom plug-in (id <c>zoom</c>): its connection, the OAuth sessions and the access tokens.</summary>
public class ZoomModule : Module
{
    public const string PluginId = "zoom";

    protected override void Load(ContainerBuilder builder)
    {
        var urls = new ConnectionUrls(PluginId);
        var parameters = new Parameter[] { TypedParameter.From(urls), TypedParameter.From(new Lazy<ConnectionUrls>(() => urls)) };

        builder.RegisterType<ConnectionProvider>().WithParameters(parameters)
            .As<IMyConnectionProvider>().As<IConnectionConfigurationProvider>().SingleInstance();
        builder.RegisterType<GarbageCollector>().SingleInstance();
        builder.RegisterType<AuthenticationApi>().SingleInstance();
        builder.RegisterType<AccessTokenCache>().SingleInstance();
        builder.RegisterType<AuthenticationService>().SingleInstance();
        builder.RegisterType<AuthenticationSessionService>().WithParameters(parameters).SingleInstance();
        builder.RegisterType<SettingsService>().WithParameters(parameters).InstancePerLifetimeScope();
    }
}
