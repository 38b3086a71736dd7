/*
 * Exchanges OAuth credentials for tokens by posting a form to Google's token endpoint. The two
 * public methods share one private request builder and pass null for the fields they do not use.
 * An authorization code gives an "authorization_code" grant with the redirect URI. A refresh token
 * gives a "refresh_token" grant. A response that is not a success status is thrown as an
 * HttpRequestException carrying the response body and status code. Otherwise the JSON body is read
 * into AuthenticationTokens.
 */
using System.Net.Http.Json;

namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

public class AuthenticationApi
{
    private readonly IHttpClientFactory _httpClientFactory;
        
    public AuthenticationApi(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<AuthenticationTokens> GetAuthenticationTokensFromAuthorizationCodeAsync(string clientId,
        string clientSecret, string redirectUri, string authorizationCode, CancellationToken cancellationToken = default)
    {
        return await this.GetAuthenticationTokensAsync(clientId, clientSecret, redirectUri, authorizationCode, null, cancellationToken).ConfigureAwait(false);
    }
        
    public async Task<AuthenticationTokens> GetAuthenticationTokensFromRefreshAsync(string clientId,
        string clientSecret, string refreshToken, CancellationToken cancellationToken = default)
    {
        return await this.GetAuthenticationTokensAsync(clientId, clientSecret, null, null, refreshToken, cancellationToken).ConfigureAwait(false);
    }
        
    private async Task<AuthenticationTokens> GetAuthenticationTokensAsync(string clientId,
        string clientSecret, string redirectUri, string authorizationCode, string refreshToken, CancellationToken cancellationToken = default)
    {
        var values = new Dictionary<string, string> { { "client_id", clientId }, { "client_secret", clientSecret } };

        // The code grant is used only when no refresh token is supplied and a code is present. Any
        // other mix of arguments takes the refresh branch.
        if (refreshToken == null && authorizationCode != null)
        {
            values.Add("redirect_uri", redirectUri);
            values.Add("code", authorizationCode);
            values.Add("grant_type", "authorization_code");
        }
        else
        {
            values.Add("refresh_token", refreshToken);
            values.Add("grant_type", "refresh_token");
        }

        // Form-URL encoding is the body format this endpoint reads, so the values are not sent as
        // JSON.
        var content = new FormUrlEncodedContent(values);

        // Each call creates a client from the factory and disposes it when the method returns.
        using var httpClient = _httpClientFactory.CreateClient();
        var response = await httpClient.PostAsync("https://oauth2.googleapis.com/token", content, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), null, response.StatusCode);
            
        return await response.Content.ReadFromJsonAsync<AuthenticationTokens>(cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
