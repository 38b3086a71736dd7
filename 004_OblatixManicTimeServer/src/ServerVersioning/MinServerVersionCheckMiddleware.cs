/*
 * Rejects a request whose Min-Server-Version header names a newer version than this server with a
 * 412 status and a text body, and skips the rest of the pipeline; a missing or empty header passes
 * through.
 */
using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.ServerVersioning;

public class MinServerVersionCheckMiddleware
	{
	private readonly RequestDelegate _next;

	public MinServerVersionCheckMiddleware(RequestDelegate next)
		{
		_next = next;
		}

	public async Task Invoke(HttpContext context)
		{
		string minServerVersion = context.Request.Headers["Min-Server-Version"];
		// Example: a header of 3.2 against server version 3.1.5 gives 412.
		if (string.IsNullOrEmpty(minServerVersion) || SystemInfo.Current.ApplicationVersion >= new Version(minServerVersion))
			await _next.Invoke(context);
		else
			{
			context.Response.StatusCode = (int)System.Net.HttpStatusCode.PreconditionFailed;
			await context.Response.WriteAsync("Precondition failed: Min-Server-Version");
			}
		}
	}
