/*
 * Adds static file middleware that serves plugin files through the PluginFileProvider resolved
 * from the container. It serves files even when their extension has no known content type.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Plugins;

public static class PluginsConfigurationExtensions
{
    public static IApplicationBuilder UsePluginStaticFiles(this IApplicationBuilder app)
    {
        return app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = app.ApplicationServices.GetService<PluginFileProvider>(),
            ServeUnknownFileTypes = true,
        });
    }
}
