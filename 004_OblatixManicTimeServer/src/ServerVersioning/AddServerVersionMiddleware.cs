/*
 * Adds environment headers to every response and, for API version 2 requests, two server version
 * headers, then passes the request down the pipeline. The environment header pair is built once
 * and cached in fields that persist across requests. It is rebuilt only after SystemInfo.Current
 * is replaced by a different object.
 */
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.ServerVersioning;

public class AddServerVersionMiddleware
	{
	private readonly RequestDelegate _next;
	private readonly GlobalAppSettings _globalAppSettings;

	private KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>[] _headers;
	private SystemInfo _currentSystemInfo;
	public AddServerVersionMiddleware(RequestDelegate next, GlobalAppSettings globalAppSettings)
		{
		_next = next;
		_globalAppSettings = globalAppSettings;
		}

	public async Task Invoke(HttpContext context, IWebRequest request)
		{
		// Reference comparison detects a swapped SystemInfo instance; clearing _headers forces
		// GetHeaders to rebuild from the new one on this request.
		if (!ReferenceEquals(_currentSystemInfo, SystemInfo.Current))
			{
			_currentSystemInfo = SystemInfo.Current;
			_headers = null;
			}
		// Headers are added before _next runs, so they are in place before any downstream code
		// starts writing the response.
		EnumerableHelper.Each(_headers ?? (_headers = GetHeaders()), ((ICollection<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>>)context.Response.Headers).Add);
		if (request.ApiVersion == MajorVersions.Version2)
			{
			context.Response.Headers["ManicTime-Server-Version"] = SystemInfo.Current.ApplicationVersionString;
			context.Response.Headers["Server-Version"] = SystemInfo.Current.ApplicationVersionString;
			}
		await _next.Invoke(context);
		}

	private KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>[] GetHeaders()
		{
		var systemEnvironment = SystemEnvironment.CreateCurrent(SystemInfo.Current, _globalAppSettings.GetSnapshot().GetEnvironment());

		return new[]
			{
			new KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>("ManicTime-Env-Application", systemEnvironment.Application),
			new KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>("ManicTime-Env-EnvironmentId", systemEnvironment.EnvironmentId),
			};
		}
	}
