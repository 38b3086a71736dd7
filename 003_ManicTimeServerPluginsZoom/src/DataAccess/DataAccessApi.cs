/*
 * Sends authenticated GET requests to the Zoom v2 REST API and decodes the meeting-list response.
 * Each call first asks the server authentication service for credentials, attaches the access
 * token as a Bearer header, and sends the request through a client from the injected factory.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using ManicTime.Server.Plugins.Zoom.Authentication;

namespace ManicTime.Server.Plugins.Zoom.DataAccess
{
    public class DataAccessApi
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ServerAuthenticationService _serverAuthenticationService;

        public DataAccessApi(IHttpClientFactory httpClientFactory,
            ServerAuthenticationService serverAuthenticationService)
        {
            _httpClientFactory = httpClientFactory;
            _serverAuthenticationService = serverAuthenticationService;
        }

        /// <summary>
        /// Requests one page of the signed-in user's scheduled meetings; DataProvider calls this
        /// starting at page 1.
        /// </summary>
        public Task<ZoomMeetingResponse> DoGetScheduledMeetingsAsync(int page) =>
            SendAsync(HttpMethod.Get, $@"users/me/meetings?type=scheduled&page_number={page}");

        private async Task<ZoomMeetingResponse> SendAsync(HttpMethod method, string url)
        {
            // The relative path is appended to the fixed API base address.
            var request = new HttpRequestMessage(method, "https://api.zoom.us/v2/" + url);

            // Credentials are requested on every call, so each request goes through the
            // authentication service first.
            var credentials = await _serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);

            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credentials.AccessToken);

            using var httpClient = _httpClientFactory.CreateClient();
            var response = await httpClient.SendAsync(request).ConfigureAwait(false);

            // Any non-success status throws with the status code and response body, so callers
            // never get a partial result.
            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                throw new System.Exception(
                    $"Could not fetch items. \nStatus Code: {response.StatusCode}. \nContent: {content}");
            }

            return await response.Content.ReadFromJsonAsync<ZoomMeetingResponse>().ConfigureAwait(false);
        }
    }
}
