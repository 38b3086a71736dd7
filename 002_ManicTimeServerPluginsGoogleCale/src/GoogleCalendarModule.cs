/*
 * Registers the calendar plugin's services with the container. One ConnectionUrls instance goes to
 * the connection provider, the session service and the settings service, both directly and inside
 * a Lazy, so they all share it. Authentication and HTTP client services are single instances,
 * while settings and data-access services live per lifetime scope. The activity reader is
 * registered under the timeline source name.
 */
using Autofac;
using Autofac.Core;
using ManicTime.Server.Plugins.GoogleCalendar.Authentication;
using ManicTime.Server.Plugins.GoogleCalendar.DataAccess;
using ManicTime.Server.Plugins.GoogleCalendar.Settings;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;

namespace ManicTime.Server.Plugins.GoogleCalendar;

public class GoogleCalendarModule : Module
{
    public const string PluginId = "googleCalendar";

    protected override void Load(ContainerBuilder builder)
    {
        var urls = new ConnectionUrls(PluginId);
        // Both forms are passed because constructors ask for one or the other: ConnectionProvider
        // takes Lazy<ConnectionUrls>, and AuthenticationSessionService takes ConnectionUrls.
        var parameters = new Parameter[] { TypedParameter.From(urls), TypedParameter.From(new Lazy<ConnectionUrls>(() => urls)) };

        builder.RegisterType<ConnectionProvider>().WithParameters(parameters)
            .As<IMyConnectionProvider>().As<IConnectionConfigurationProvider>().SingleInstance();
        builder.RegisterType<AuthenticationApi>().SingleInstance();
        builder.RegisterType<AccessTokenCache>().SingleInstance();
        builder.RegisterType<AuthenticationService>().SingleInstance();
        builder.RegisterType<AuthenticationSessionService>().WithParameters(parameters).SingleInstance();
        builder.RegisterType<SettingsService>().WithParameters(parameters).InstancePerLifetimeScope();
        builder.RegisterType<ServerAuthenticationService>().InstancePerLifetimeScope();
        builder.RegisterType<HostMapHttpClientFactory>().As<Google.Apis.Http.IHttpClientFactory>().SingleInstance();
        builder.RegisterType<DataAccessApi>().InstancePerLifetimeScope();
        builder.RegisterType<ActivityReader>().Named<IExternalSourceActivityReader>(SettingsService.TimelineSourceName);
    }
}
