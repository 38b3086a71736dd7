/*
 * Runs after the rest of the pipeline and rewrites the body of certain 401 responses. When the
 * response carries WWW-Authenticate exactly equal to Bearer, it writes a V3 home resource linking
 * to the token endpoint. The body is serialized with the Newtonsoft JSON formatter taken from the
 * MVC options. Its media type is picked from the request's Accept or Content-Type header.
 */
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Authentication.OAuth
{
    public class RopcgResponseMiddleware
    {
        private readonly RequestDelegate _next;

        public RopcgResponseMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(
            HttpContext context, IUris uris,
            IOptions<MvcOptions> options, IHttpResponseStreamWriterFactory writerFactory)
        {
            // Downstream must run first, because the check below reads the status code and headers
            // it set.
            await _next(context);

            // StringValues equality requires exactly one header value equal to "Bearer" under
            // ordinal comparison, so several WWW-Authenticate values never match.
            if (context.Response.Headers[HeaderNames.WWWAuthenticate] == RopcgConstants.TokenTypes.Bearer &&
                context.Response.StatusCode == StatusCodes.Status401Unauthorized)
            {
                var content = new V3HomeResource()
                {
                    Links = new[]
                    {
                        V3Link.Create("manictime/token", uris.Token()),
                    }
                };
                
                // First throws if no NewtonsoftJsonOutputFormatter is registered in the MVC output
                // formatters.
                var formatter = options.Value.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();
                var formatterContext = new OutputFormatterWriteContext(
                    context.Response.HttpContext,
                    writerFactory.CreateWriter,
                    typeof(V3HomeResource),
                    content);
                
                // Accept takes precedence over Content-Type, and only the first value of either
                // header is read; with neither present the string is empty.
                var acceptType = context.Request.Headers[HeaderNames.Accept].FirstOrDefault() 
                    ?? context.Request.Headers[HeaderNames.ContentType].FirstOrDefault() ?? "";
                // For example, "application/json, text/plain" yields two candidates. The
                // formatter's first supported type equal to either one, ignoring case, wins. An
                // entry with parameters such as ";q=0.9" is compared whole, so it matches nothing.
                var mediaTypes = acceptType.Split(',').Select(a => a.Trim());
                var mediaType = formatter.SupportedMediaTypes
                    .FirstOrDefault(a => mediaTypes.Any(c => c.Equals(a, System.StringComparison.OrdinalIgnoreCase)));
                
                //if cannot find one, the framework through an exception on an empty
                // content type (which is required to write)
                if (mediaType != null)
                {
                    formatterContext.ContentType = new StringSegment(mediaType);
                }
                
                await formatter.WriteAsync(formatterContext);
            }
        }
    }
}
