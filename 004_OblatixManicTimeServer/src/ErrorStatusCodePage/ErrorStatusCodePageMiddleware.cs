/*
 * Keeps the next pipeline delegate and a logger, and defines two checks on an HttpResponse:
 * whether output has already been committed or chosen, and whether its status code is a client or
 * server error.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ErrorStatusCodePage
{
    public class ErrorStatusCodePageMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<ErrorStatusCodePageMiddleware> _logger;

        public ErrorStatusCodePageMiddleware(RequestDelegate next, ILogger<ErrorStatusCodePageMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        /// <summary>
        /// Counts a response as started when headers are sent, and also when a content length or a
        /// non-empty content type is already set.
        /// </summary>
        private bool HasResponseStarted(HttpResponse response)
        {
            if (response.HasStarted)
            {
                return true;
            }
            if (response.ContentLength.HasValue)
            {
                return true;
            }

            return !string.IsNullOrEmpty(response.ContentType);
        }

        private bool IsErrorStatusCode(HttpResponse httpResponse)
        {
            // Covers only the 4xx and 5xx ranges, so 400 and 599 match while 399 and 600 do not.
            return httpResponse.StatusCode >= 400 && httpResponse.StatusCode < 600;
        }
    }
}
