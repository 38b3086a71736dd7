/*
 * Obtains and renews Jira OAuth tokens from Atlassian's token service and keeps them in global app
 * settings as JiraCredentials. GetCredentialsFromCodeAsync exchanges an authorization code, takes
 * the cloud id of the first accessible site, and saves both. EnsureAuthenticatedAsync refreshes
 * the stored tokens once they are close to expiry. Both go through GetTokensAsync, which adds the
 * client id and secret from settings, and through SaveAsync, which writes and commits the
 * credentials through an updater.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin
{
    public class JiraAuthentication
    {
        /// <summary>
        /// The code exchange sends the absolute form of this path as redirect_uri.
        /// </summary>
        public const string CallbackPath = "ui-api/jira/callback";

        private const string TokenUrl = "https://auth.atlassian.com/oauth/token";

        private const string AccessibleResourcesUrl = "https://api.atlassian.com/oauth/token/accessible-resources";

        /// <summary>
        /// Tokens are renewed once five minutes or less remain before ExpiresAt.
        /// </summary>
        private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(5);

        private readonly GlobalAppSettings _globalAppSettings;

        private readonly IHttpClientFactory _httpClientFactory;

        private readonly IHttpContextAccessor _httpContextAccessor;

        public JiraAuthentication(GlobalAppSettings globalAppSettings, IHttpClientFactory httpClientFactory, IHttpContextAccessor httpContextAccessor)
        {
            _globalAppSettings = globalAppSettings;
            _httpClientFactory = httpClientFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        public async Task<bool> GetCredentialsFromCodeAsync(string code)
        {
            var tokens = await GetTokensAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = _httpContextAccessor.HttpContext!.Request.GetAbsoluteUrl(CallbackPath),
            }).ConfigureAwait(false);
            if (tokens == null)
            {
                return false;
            }

            using var client = _httpClientFactory.CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, AccessibleResourcesUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
            using var response = await client.SendAsync(request).ConfigureAwait(false);
            // A failed lookup of accessible resources throws instead of returning false.
            response.EnsureSuccessStatusCode();
            // Only the first accessible resource is used. An empty list gives a null cloud id, so
            // the method returns false and saves nothing.
            var cloudId = (await response.Content.ReadFromJsonAsync<List<AccessibleResource>>().ConfigureAwait(false)).FirstOrDefault()?.Id;
            if (cloudId == null)
            {
                return false;
            }

            await SaveAsync(tokens, cloudId).ConfigureAwait(false);
            return true;
        }

        public async Task EnsureAuthenticatedAsync()
        {
            var credentials = _globalAppSettings.GetSnapshot().GetJiraCredentials();
            // Returns without a request when nothing is stored, when there is no refresh token, or
            // when more than five minutes remain. For example, expiry in 10 minutes is skipped,
            // while expiry in 3 or exactly 5 minutes triggers a refresh.
            if (credentials?.RefreshToken == null || credentials.ExpiresAt - DateTimeOffset.UtcNow > RenewBefore)
            {
                return;
            }

            var tokens = await GetTokensAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = credentials.RefreshToken,
            }).ConfigureAwait(false);
            if (tokens == null)
            {
                // A refused refresh surfaces as an exception, and the stored credentials stay as
                // they were.
                throw new InvalidOperationException("Jira did not renew the access token; connect Jira again.");
            }

            // Reuses the stored cloud id, because a refresh does not look it up again.
            await SaveAsync(tokens, credentials.CloudId).ConfigureAwait(false);
        }

        private async Task<Tokens> GetTokensAsync(Dictionary<string, string> grant)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            // Adds the client credentials to the caller's dictionary before posting it as JSON.
            grant["client_id"] = snapshot.GetJiraClientId();
            grant["client_secret"] = snapshot.GetJiraClientSecret();
            using var client = _httpClientFactory.CreateClient();
            using var response = await client.PostAsJsonAsync(TokenUrl, grant).ConfigureAwait(false);
            // Any non-success status becomes null, which both callers treat as failure.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<Tokens>().ConfigureAwait(false) : null;
        }

        private async Task SaveAsync(Tokens tokens, string cloudId)
        {
            using var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
            updater.SetJiraCredentials(new JiraCredentials
            {
                AccessToken = tokens.AccessToken,
                RefreshToken = tokens.RefreshToken ?? updater.GetJiraCredentials()?.RefreshToken,
                ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(tokens.ExpiresIn),
                CloudId = cloudId,
            });
            await updater.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Maps the snake_case fields of the token response.
        /// </summary>
        private record Tokens(
            [property: JsonPropertyName("access_token")] string AccessToken,
            [property: JsonPropertyName("expires_in")] int ExpiresIn,
            [property: JsonPropertyName("refresh_token")] string RefreshToken);

        private class AccessibleResource
        {
            public string Id { get; set; }
        }
    }
}
