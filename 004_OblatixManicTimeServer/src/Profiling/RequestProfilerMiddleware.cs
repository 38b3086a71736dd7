/*
 * Wraps every HTTP request in a new profiler task. It records the method and the full encoded URL,
 * and then the status code once later middleware has finished.
 */
using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace Oblatix.ManicTime.Server.Profiling;

public class RequestProfilerMiddleware
{
    private readonly RequestDelegate _next;

    public RequestProfilerMiddleware(RequestDelegate next)
    {
        this._next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        using (Profiler.NewTask("HttpRequest"))
        {
            try
            {
                Profiler.Info("Method", context.Request.Method);
                Profiler.Info("Url", context.Request.GetEncodedUrl());
                await _next.Invoke(context);
                Profiler.Info("StatusCode", context.Response.StatusCode.ToString());
            }
            catch (Exception e)
            {
                // Errors are logged and rethrown, so no status code is recorded and outer handlers
                // still see the exception.
                Profiler.Error(e, "Error");
                throw;
            }
        }
    }
}
