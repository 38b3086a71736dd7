/*
 * Hands out HttpClients that share one cached handler per name, with null treated as the empty
 * name. Before sending, each request's host is rewritten from the http.hostMap setting. Each entry
 * has the form host=absolute URI. The first entry whose host matches replaces the scheme, host and
 * port, and keeps the path and query.
 */
using System.Collections.Concurrent;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Http.HttpRequestSending;

public class HttpRequestSenderCache : IHttpClientFactory
{
	public const string HostMapKey = "http.hostMap";

	private readonly GlobalAppSettings _appSettings;
	private readonly ConcurrentDictionary<string, HttpMessageHandler> _handlers = new();

	public HttpRequestSenderCache(GlobalAppSettings appSettings)
	{
		_appSettings = appSettings;
	}

	public HttpClient Get(string name) =>
		new(_handlers.GetOrAdd(name ?? string.Empty, _ => new HostMapHandler(this) { InnerHandler = new SocketsHttpHandler() }), false);

	public HttpClient CreateClient(string name) => Get(name);

	public Uri Map(Uri uri)
	{
		// The setting is read on every request, so host map changes apply to clients that already
		// exist.
		foreach (var entry in _appSettings.GetSnapshotForGlobalScope().Get<string[]>(HostMapKey) ?? Array.Empty<string>())
		{
			var parts = entry.Split('=', 2, StringSplitOptions.TrimEntries);
			if (parts.Length == 2 && parts[0].Equals(uri.Host, StringComparison.OrdinalIgnoreCase))
			{
				var target = new Uri(parts[1]);
				return new UriBuilder(uri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
			}
		}

		return uri;
	}

	private class HostMapHandler : DelegatingHandler
	{
		private readonly HttpRequestSenderCache _cache;

		public HostMapHandler(HttpRequestSenderCache cache)
		{
			_cache = cache;
		}

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			if (request.RequestUri is { IsAbsoluteUri: true })
			{
				request.RequestUri = _cache.Map(request.RequestUri);
			}

			return base.SendAsync(request, cancellationToken);
		}
	}
}
