/*
 * Returns credentials for a refresh token, reusing a cached access token when one is still valid.
 * Otherwise it refreshes through AuthenticationApi and stores the new token before returning it.
 */
using ManicTime.Server.Plugins.GoogleCalendar.Settings;

namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

public class AuthenticationService
{
    private readonly AuthenticationApi _authenticationApi;
    private readonly AccessTokenCache _accessTokenCache;

    public AuthenticationService(AuthenticationApi authenticationApi, AccessTokenCache accessTokenCache)
    {
        _authenticationApi = authenticationApi;
        _accessTokenCache = accessTokenCache;
    }
        
    public async Task<Credentials> EnsureAuthenticatedAsync(Configuration configuration, string refreshToken)
    {
        if (refreshToken == null)
            throw new ArgumentNullException(nameof(refreshToken));
            
        if (configuration == null)
            throw new ArgumentNullException(nameof(configuration));

        if (!_accessTokenCache.TryGetValidToken(refreshToken, out var accessToken))
        {
            // The refresh request passes a default cancellation token, so callers cannot cancel
            // it.
            var tokens = await this._authenticationApi.GetAuthenticationTokensFromRefreshAsync(configuration.ClientId, configuration.ClientSecret, refreshToken, default).ConfigureAwait(false);
            // ExpiresIn is read as seconds from now. A value of 3600 at 10:00 UTC stores an expiry
            // of 11:00, and the cache then stops handing the token out from 10:55.
            this._accessTokenCache.Add(refreshToken, tokens.AccessToken, DateTime.UtcNow.AddSeconds(tokens.ExpiresIn));
            return new Credentials(tokens.AccessToken, refreshToken);
        }

        return new Credentials(accessToken, refreshToken);
    }
}
