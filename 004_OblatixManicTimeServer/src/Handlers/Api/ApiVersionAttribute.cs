/*
 * An action constraint that lets routing choose an action or controller only when the request's
 * API version equals the version given in the attribute.
 */
using System;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Web;

namespace Oblatix.ManicTime.Server.Handlers.Api
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiVersionAttribute : Attribute, IActionConstraint
    {
        public ApiVersionAttribute(int version)
        {
            Version = version;
        }

        public int Version { get; }

        public int Order => 0;

        /// <summary>
        /// The request's version is read from the IWebRequest resolved from the request services.
        /// </summary>
        public bool Accept(ActionConstraintContext context) =>
            context.RouteContext.HttpContext.RequestServices.GetRequiredService<IWebRequest>().ApiVersion == Version;
    }
}
