/*
 * Registers the Zoom plugin's services with Autofac. The connection provider, the garbage
 * collector and the authentication services are singletons. Settings, server authentication and
 * data access services get one instance per lifetime scope. ActivityReader is registered by name
 * so it can be resolved by the timeline source name.
 */
using Autofac;
using Autofac.Core;
using ManicTime.Server.Plugins.Zoom.Authentication;
using ManicTime.Server.Plugins.Zoom.DataAccess;
using ManicTime.Server.Plugins.Zoom.Settings;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;

namespace ManicTime.Server.Plugins.Zoom;

public class ZoomModule : Module
{
    public const string PluginId = "zoom";

    protected override void Load(ContainerBuilder builder)
    {
        var urls = new ConnectionUrls(PluginId);
        // Offers both a ConnectionUrls and a Lazy of it as typed parameters, so constructors that
        // ask for either form receive the single instance built above.
        var parameters = new Parameter[] { TypedParameter.From(urls), TypedParameter.From(new Lazy<ConnectionUrls>(() => urls)) };

        builder.RegisterType<ConnectionProvider>().WithParameters(parameters)
            .As<IMyConnectionProvider>().As<IConnectionConfigurationProvider>().SingleInstance();
        builder.RegisterType<GarbageCollector>().SingleInstance();
        builder.RegisterType<AuthenticationApi>().SingleInstance();
        builder.RegisterType<AccessTokenCache>().SingleInstance();
        builder.RegisterType<AuthenticationService>().SingleInstance();
        builder.RegisterType<AuthenticationSessionService>().WithParameters(parameters).SingleInstance();
        builder.RegisterType<SettingsService>().WithParameters(parameters).InstancePerLifetimeScope();
        builder.RegisterType<ServerAuthenticationService>().InstancePerLifetimeScope();
        builder.RegisterType<DataAccessApi>().InstancePerLifetimeScope();
        builder.RegisterType<DataProvider>().InstancePerLifetimeScope();
        // Keyed by SettingsService.TimelineSourceName. No lifetime is set, so Autofac's default
        // creates a new instance on each resolve.
        builder.RegisterType<ActivityReader>().Named<IExternalSourceActivityReader>(SettingsService.TimelineSourceName);
    }
}
