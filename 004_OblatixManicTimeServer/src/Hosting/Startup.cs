using System;
using System.Collections.Generic;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using System.Linq;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Authentication.CookieAuthentication;
using Oblatix.ManicTime.Server.Authentication.OAuth;
using Oblatix.ManicTime.Server.ClientEnvironmentHandling;
using Oblatix.ManicTime.Server.ExceptionHandling;
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Server.Multitenancy;
using Oblatix.ManicTime.Server.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.PathBaseHandling;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Server.Profiling;
using Oblatix.ManicTime.Server.ServerVersioning;
using Oblatix.ManicTime.Server.SpaFileServing;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Hosting;

public class Startup
{
    public static IContainer Container { get; set; }

    public static List<Assembly> ApplicationParts { get; } = new();

    private readonly IConfiguration _configuration;

    public Startup(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public IServiceProvider ConfigureServices(IServiceCollection services)
    {
        // Application Insights: nothing is sent without appInsights.connectionString; sampling from appInsights.sampling.
        var appInsightsConnectionString = _configuration["appInsights:connectionString"];
        services.AddApplicationInsightsTelemetry(a =>
        {
            a.ConnectionString = appInsightsConnectionString;
            // Without it not even Azure's instance metadata or the live metrics are asked for.
            a.EnableAzureInstanceMetadataTelemetryModule = a.EnableQuickPulseMetricStream = a.EnableHeartbeat = appInsightsConnectionString != null;
        });
        services.Configure<AppInsightsSamplingSettings>(_configuration.GetSection("appInsights:sampling"));
        services.AddHttpContextAccessor();
        services.AddCors();
        if (Container.Resolve<GlobalAppSettings>().GetSnapshotForGlobalScope().AuthenticationType() == ServerAuthenticationTypes.ManicTime)
        {
            services.AddManicTimeAuthentication(() => Container.Resolve<CookieValidator>());
            // A request with a bearer token (a desktop client) is signed in by the OAuth scheme, before UserMiddleware reads its user.
            services.PostConfigure<CookieAuthenticationOptions>(ServerAuthenticationSchemes.Cookies, a => a.ForwardDefaultSelector = c =>
                c.Request.Headers[HeaderNames.Authorization].ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? ServerAuthenticationSchemes.OAuth : null);
        }
        else
        {
            services.AddWindowsAuthentication();
        }

        // With views: the mails are Razor views (Mailing/RazorViewToStringRenderer).
        var mvc = services.AddControllersWithViews(a => a.Filters.Add<ActionProfilerFilter>())
            // Times in untyped values (a v2 client's activities) keep their offset, the client's local time.
            .AddNewtonsoftJson(a => a.SerializerSettings.DateParseHandling = Newtonsoft.Json.DateParseHandling.DateTimeOffset)
            .AddApplicationPart(typeof(Startup).Assembly);
        // A start after a stop in the same process adds the plug-ins again.
        ApplicationParts.Distinct().ToList().ForEach(a => mvc.AddApplicationPart(a));
        // The API's media types by name: RopcgResponseMiddleware picks the formatter's type that the request accepts.
        services.Configure<MvcOptions>(a =>
        {
            var formatter = a.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().Single();
            formatter.SupportedMediaTypes.Add($"application/vnd.manictime.v{MajorVersions.Version2}+json");
            formatter.SupportedMediaTypes.Add($"application/vnd.manictime.v{MajorVersions.Version3}+json");
        });

        var serviceProvider = new AutofacServiceProvider(Container.BeginLifetimeScope(b => b.Populate(services)));
        // The mails' views are rendered with these services, also in the container's own scopes (the scheduled report mails).
        Oblatix.ManicTime.Server.Mailing.RazorViewToStringRenderer.WebServices = serviceProvider;
        return serviceProvider;
    }

    public void Configure(IApplicationBuilder app, IHttpContextAccessor httpContextAccessor, GlobalAppSettings globalAppSettings)
    {
        var settings = globalAppSettings.GetSnapshotForGlobalScope();

        app.ConfigureAppInsights();
        app.UseMiddleware<RequestExceptionLoggingMiddleware>();
        app.UseReverseProxy(settings.Get<string[]>("web.knownProxies"), settings.Get<string[]>("web.knownNetworks"));
        app.UsePathBaseHandling(settings);
        app.UseMiddleware<RequestProfilerMiddleware>();
        app.UseMiddleware<MinServerVersionCheckMiddleware>();
        app.UseMiddleware<ContentFormatSelectorMiddleware>();
        app.UseMiddleware<AddServerVersionMiddleware>();
        app.UseMiddleware<RequestDecompressionMiddleware>();
        app.UseStaticFiles();
        app.UsePluginStaticFiles();

        var allowOrigins = settings.AllowOrigins();
        if (allowOrigins is { Length: > 0 })
        {
            app.UseCors(a => a.WithOrigins(allowOrigins).AllowAnyHeader().AllowAnyMethod().AllowCredentials());
        }

        app.UseMiddleware<RopcgResponseMiddleware>();
        app.UseAuthentication();
        app.UseMiddleware<UserMiddleware>();
        app.UseMiddleware<MultitenancyMiddleware>();
        app.UseMiddleware<ExtractEnvironmentMiddleware>();
        app.UseMiddleware<ActionExceptionHandlingMiddleware>();

        app.UseRouting();
        app.UseAuthorization();
        app.UseEndpoints(a => a.MapControllers());

        app.UseSpa(a => a.Options.ConfigureSpaFileServing(httpContextAccessor, FileServer.ContentFolder));
    }
}
