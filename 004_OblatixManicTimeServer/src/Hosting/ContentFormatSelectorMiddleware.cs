/*
 * Middleware that sets the request's ApiVersion from version information in Content-Type and then
 * in Accept. An invalid version in either header ends the pipeline with 415 and a message. When
 * both headers carry a version, Accept wins. When neither does, Version3 is used.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Server.Web;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Hosting;

public class ContentFormatSelectorMiddleware
{
	private readonly RequestDelegate _next;

	public ContentFormatSelectorMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context, IWebRequest request)
	{
		var contentTypeApiVersion = ApiHelper.GetApiVersionFromContentType(context.Request);

		if (contentTypeApiVersion != null)
		{
			if (contentTypeApiVersion.IsValidApiVersion() == false)
			{
				context.Response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
				await context.Response.WriteAsync("Unsupported content type: " + context.Request.ContentType);
				return;
			}

			request.ApiVersion = contentTypeApiVersion.Value;
		}

		var acceptApiVersion = ApiHelper.GetApiVersionFromAccept(context.Request);

		if (acceptApiVersion != null)
		{
			if (acceptApiVersion.IsValidApiVersion() == false)
			{
				context.Response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
				await context.Response.WriteAsync($"Unsupported accept: {context.Request.Headers[Microsoft.Net.Http.Headers.HeaderNames.Accept]}");
				return;
			}

			request.ApiVersion = acceptApiVersion.Value;
		}
		else if (contentTypeApiVersion == null)
		{
			request.ApiVersion = MajorVersions.Version3;
		}

		await _next.Invoke(context);
	}
}
