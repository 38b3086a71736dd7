/*
 * Moves a configured number of leading path segments from the request path into the request path
 * base, so later middleware sees the path with that prefix removed. The extension adds the
 * middleware only when web.pathBaseSegmentCount is above zero. The middleware reads the same
 * setting once when it is constructed and splits each request path with PathBaseHelper.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.PathBaseHandling
{
    public static class PathBaseHandlingAppBuilderExtensions
    {
        public static IApplicationBuilder UsePathBaseHandling(this IApplicationBuilder appBuilder,
            IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            // Using path base is enabled by only one setting. If the setting is not set we
            // simply skip the extra work of parsing path base. The same goes for the setting set to 0.
            var pathBaseSegmentCount = appSettingsSnapshot.Get<int>(
                "web.pathBaseSegmentCount");
            if (pathBaseSegmentCount > 0)
            {
                return appBuilder.UseMiddleware<PathBaseHandlingMiddleware>();
            }

            return appBuilder;
        }
    }

    public class PathBaseHandlingMiddleware
    {        
        private readonly RequestDelegate _next;
        /// <summary>
        /// Copied once at construction and used for every request.
        /// </summary>
        private int _pathBaseSegmentCount;

        public PathBaseHandlingMiddleware(RequestDelegate next,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            ILogger<PathBaseHandlingMiddleware> logger)
        {
            _next = next;
            _pathBaseSegmentCount = appSettingsSnapshot.Get<int>(
                "web.pathBaseSegmentCount");
            logger.LogInformation($"Path base segment count: {_pathBaseSegmentCount}");
        }

        public Task Invoke(HttpContext context)
        {
            var (pathBase, path) = PathBaseHelper.SplitIntoPathBaseAndPath(context.Request.Path.Value, _pathBaseSegmentCount);
            // With a count of 1, "/app/api/x" becomes PathBase "/app" and Path "/api/x"; any
            // PathBase that was already set is overwritten, not extended.
            context.Request.PathBase = new PathString(pathBase);
            context.Request.Path = new PathString(path);
            return _next.Invoke(context);
        }
    }
}
