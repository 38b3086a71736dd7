/*
 * Exchanges credentials with Zoom's OAuth token endpoint. The two public methods pick a grant:
 * either an authorization code plus redirect URL, or a refresh token. Both funnel into one private
 * method that builds the POST URL, signs the request with HTTP Basic client credentials and parses
 * the JSON body into AuthenticationTokens. A non-success status surfaces as an exception rather
 * than a null result.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;

namespace ManicTime.Server.Plugins.Zoom.Authentication;

public class AuthenticationApi
{
    private readonly IHttpClientFactory _httpClientFactory;

    public AuthenticationApi(
        IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<AuthenticationTokens>
        GetAuthenticationTokensFromAuthorizationCodeAsync(
            string clientId, string clientSecret, string redirectUrl, string authorizationCode,
            CancellationToken cancellationToken = default)
    {
        return await GetAuthenticationTokensAsync(clientId, clientSecret, redirectUrl, authorizationCode,
            refreshToken: null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AuthenticationTokens>
        GetAuthenticationTokensFromRefreshAsync(string clientId, string clientSecret, string refreshToken,
            CancellationToken cancellationToken = default)
    {
        return await GetAuthenticationTokensAsync(
            clientId, clientSecret,
            redirectUrl: null, authorizationCode: null,
            refreshToken, cancellationToken).ConfigureAwait(false);
    }

    private async Task<AuthenticationTokens>
        GetAuthenticationTokensAsync(
            string clientId,
            string clientSecret,
            string? redirectUrl,
            string? authorizationCode,
            string? refreshToken,
            CancellationToken cancellationToken = default)
    {
        string url;
        // The code grant is chosen only when no refresh token is given and a code is; any other
        // mix, including both null, falls to the refresh grant.
        if (refreshToken == null && authorizationCode != null)
            url = $"https://zoom.us/oauth/token?grant_type=authorization_code&code={authorizationCode}&redirect_uri={redirectUrl}";
        else
            url = $"https://zoom.us/oauth/token?grant_type=refresh_token&refresh_token={refreshToken}";

        var request = new HttpRequestMessage(HttpMethod.Post, url);

        request.Headers.Authorization = new AuthenticationHeaderValue(scheme: "Basic",
            parameter: SecretAndIdToBase64(clientId, clientSecret));

        using var httpClient = _httpClientFactory.CreateClient();

        var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // The response body becomes the exception message and the status code is carried on it, so
        // callers see the server's error text.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false),
                inner: null, response.StatusCode);

        return await response.Content.ReadFromJsonAsync<AuthenticationTokens>(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the Basic credential from "clientId:clientSecret" in UTF-8: id "a" and secret "b"
    /// give "YTpi".
    /// </summary>
    private string SecretAndIdToBase64(string clientId, string clientSecret)
    {
        return Convert.ToBase64String(
            Encoding.UTF8.GetBytes($"{clientId}:{clientSecret}"));
    }
}
