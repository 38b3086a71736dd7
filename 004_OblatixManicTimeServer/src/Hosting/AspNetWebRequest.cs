/*
 * Captures details of the current HTTP request when it is constructed: the encoded URL, the host,
 * the client IP, the path base and the parsed Accept types. ApiVersion is left settable so that
 * ContentFormatSelectorMiddleware can fill it in later. An active request with a known remote
 * address is required.
 */
using System;
using System.Linq;
using System.Net.Mime;
using Oblatix.ManicTime.Server.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Hosting;

public class AspNetWebRequest : IWebRequest
{
	public Uri Url { get; }
	public String ClientAddress { get; }
	public ContentType[] AcceptTypes { get; }
	public Int32 ApiVersion { get; set; }
	public String UserHostName { get; }
	public String PathBase { get; }

	public AspNetWebRequest(IHttpContextAccessor httpContextAccessor)
	{
		Url = new Uri(httpContextAccessor.HttpContext!.Request.GetEncodedUrl());
		UserHostName = httpContextAccessor.HttpContext.Request.Host.ToString();
		ClientAddress = httpContextAccessor.HttpContext.Connection.RemoteIpAddress!.ToString();
		AcceptTypes = CreateAcceptTypes(httpContextAccessor.HttpContext);
		PathBase = httpContextAccessor.HttpContext.Request.PathBase;
	}

	/// <summary>
	/// Only the first Accept header value is used. It is split on commas and blank entries are
	/// dropped, so "application/json, , text/plain" yields two types. Entries that ContentType
	/// rejects with FormatException are discarded. A missing header gives an empty array.
	/// </summary>
	private ContentType[] CreateAcceptTypes(HttpContext context)
	{
		// When we request with Accept: application/json header, the request headers show up like this:
		// "application/json, text/plain, */*"
		// Exclude non-valid types
		return (context.Request.Headers[HeaderNames.Accept].FirstOrDefault() ?? String.Empty)!
			.Split(',')
			.Select(a => a.Trim())
			.Where(a => !String.IsNullOrEmpty(a))
			.Select(a => { try { return new ContentType(a); } catch (FormatException) { return null; } })
			.Where(a => a != null)
			.ToArray();
	}
}
