/*
 * Supplies HTTP handlers for the Google API client with one extra step. Before each request goes
 * out, its URI is replaced by what HttpRequestSenderCache.Map returns for it.
 */
using Oblatix.ManicTime.Shared.Http.HttpRequestSending;

namespace ManicTime.Server.Plugins.GoogleCalendar.DataAccess;

public class HostMapHttpClientFactory : Google.Apis.Http.HttpClientFactory
{
    private readonly HttpRequestSenderCache _httpRequestSenderCache;

    public HostMapHttpClientFactory(HttpRequestSenderCache httpRequestSenderCache)
    {
        _httpRequestSenderCache = httpRequestSenderCache;
    }

    /// <summary>
    /// The mapping handler wraps the base handler. The rewrite therefore happens first, and the
    /// base handler then sends the rewritten request.
    /// </summary>
    protected override HttpMessageHandler CreateHandler(Google.Apis.Http.CreateHttpClientArgs args) =>
        new HostMapHandler(_httpRequestSenderCache) { InnerHandler = base.CreateHandler(args) };

    private class HostMapHandler : DelegatingHandler
    {
        private readonly HttpRequestSenderCache _httpRequestSenderCache;

        public HostMapHandler(HttpRequestSenderCache httpRequestSenderCache)
        {
            _httpRequestSenderCache = httpRequestSenderCache;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = _httpRequestSenderCache.Map(request.RequestUri!);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
