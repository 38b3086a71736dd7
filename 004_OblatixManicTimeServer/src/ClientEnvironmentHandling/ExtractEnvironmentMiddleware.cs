/*
 * ASP.NET Core middleware that builds a new SystemEnvironment for each request and puts it in the
 * request store. It fills the environment from request headers whose names start with
 * "ManicTime-Env-" and adds the caller's remote IP address. Then it passes control to the next
 * middleware.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.ClientEnvironmentHandling
{
    public class ExtractEnvironmentMiddleware
    {
        private const string ManicTimeSystemToken = "ManicTime-Env-";
        private readonly RequestDelegate _next;

        public ExtractEnvironmentMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, IWebRequest webRequest, RequestStore requestStore)
        {
            requestStore.Environment = new SystemEnvironment();
            // The prefix is matched case-insensitively, so "manictime-env-" headers are picked up
            // too.
            context.Request.Headers
                .Where(a => a.Key.StartsWith(ManicTimeSystemToken, StringComparison.OrdinalIgnoreCase))
                .Each(a =>
                {
                    // For a header named "ManicTime-Env-OsName", the key is "OsName" passed
                    // through ToCamelCase, and the URL-decoded header value is stored under it.
                    requestStore.Environment[a.Key.Substring(ManicTimeSystemToken.Length).ToCamelCase()] = WebUtility.UrlDecode(a.Value);
                });
            requestStore.Environment.DeviceAddress = context.Connection.RemoteIpAddress.ToString();
            await _next.Invoke(context);
        }
    }
}
