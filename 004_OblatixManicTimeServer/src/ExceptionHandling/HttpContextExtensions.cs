/*
 * Writes an MVC action result straight to the HTTP response from code that runs outside a
 * controller action.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.ExceptionHandling
{
    public static class HttpContextExtensions
    {
        public static Task WriteResultAsync<TResult>(this HttpContext context, TResult result)
            where TResult : IActionResult
        {
            // Uses the executor MVC registers for this result type; GetRequiredService throws if
            // none is registered.
            var executor = context.RequestServices.GetRequiredService<IActionResultExecutor<TResult>>();
            // Executors need an ActionContext, so one is built with the current route data, or an
            // empty one if there is none, and a blank action descriptor.
            var actionContext = new ActionContext(context, context.GetRouteData() ?? new RouteData(), new ActionDescriptor());
            return executor.ExecuteAsync(actionContext, result);
        }
    }
}
