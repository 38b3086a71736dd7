using System;
using System.Collections.Generic;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.PathBaseHandling;
using Oblatix.ManicTime.Server.Profiling;
using Oblatix.ManicTime.Server.ServerVersioning;
using Oblatix.ManicTime.Server.SpaFileServing;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Hosting;

/// <summary>ASP.NET's configuration of the server: its services come from the Autofac container that the start built.</summary>
public class Startup
{
    public static IContainer Container { get; set; }

    /// <summary>Assemblies whose controllers the server serves besides its own (plug-ins).</summary>
    public static List<Assembly> ApplicationParts { get; } = new();

    public IServiceProvider ConfigureServices(IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddCors();
        var mvc = services.AddControllers(a => a.Filters.Add<ActionProfilerFilter>())
            .AddNewtonsoftJson()
            .AddApplicationPart(typeof(Startup).Assembly);
        ApplicationParts.ForEach(a => mvc.AddApplicationPart(a));

        return new AutofacServiceProvider(Container.BeginLifetimeScope(b => b.Populate(services)));
    }

    public void Configure(IApplicationBuilder app, IHttpContextAccessor httpContextAccessor, GlobalAppSettings globalAppSettings)
    {
        var settings = globalAppSettings.GetSnapshotForGlobalScope();

        app.UseMiddleware<RequestExceptionLoggingMiddleware>();
        app.UseReverseProxy(settings.Get<string[]>("web.knownProxies"), settings.Get<string[]>("web.knownNetworks"));
        app.UsePathBaseHandling(settings);
        app.UseMiddleware<RequestProfilerMiddleware>();
        app.UseMiddleware<MinServerVersionCheckMiddleware>();
        app.UseMiddleware<ContentFormatSelectorMiddleware>();
        app.UseMiddleware<AddServerVersionMiddleware>();
        app.UseMiddleware<RequestDecompressionMiddleware>();
        app.UseStaticFiles();

        var allowOrigins = settings.AllowOrigins();
        if (allowOrigins is { Length: > 0 })
        {
            app.UseCors(a => a.WithOrigins(allowOrigins).AllowAnyHeader().AllowAnyMethod().AllowCredentials());
        }

        app.UseRouting();
        app.UseEndpoints(a => a.MapControllers());

        app.UseSpa(a => a.Options.ConfigureSpaFileServing(httpContextAccessor, FileServer.ContentFolder));
    }
}
