/*
 * Returns usable Zoom credentials for a refresh token. A cached access token is reused while still
 * valid; otherwise a refresh call obtains new tokens, which are cached and returned.
 */
using ManicTime.Server.Plugins.Zoom.Settings;

namespace ManicTime.Server.Plugins.Zoom.Authentication;

public class AuthenticationService
{
    private readonly AuthenticationApi _authenticationApi;
    private readonly AccessTokenCache _accessTokenCache;

    public AuthenticationService(AuthenticationApi authenticationApi, AccessTokenCache accessTokenCache)
    {
        _authenticationApi = authenticationApi;
        _accessTokenCache = accessTokenCache;
    }

    public async Task<Credentials> EnsureAuthenticatedAsync(Configuration configuration,
        string refreshToken)
    {
        if (refreshToken == null) throw new ArgumentNullException(nameof(refreshToken));
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));

        var isValidToken = _accessTokenCache.TryGetValidToken(refreshToken, out var accessToken);
        if (!isValidToken)
        {
            var tokens = await _authenticationApi.GetAuthenticationTokensFromRefreshAsync(
                configuration.ClientId,
                configuration.ClientSecret,
                refreshToken).ConfigureAwait(false);

            // The entry is keyed by the refresh token returned, not the one passed in, so the next
            // call must pass Credentials.RefreshToken to hit the cache. An ExpiresIn of 3600 gives
            // an expiry one hour from now.
            _accessTokenCache.Add(tokens.RefreshToken, tokens.AccessToken,
                expirationUtcTime: DateTime.UtcNow.AddSeconds(tokens.ExpiresIn));
            return new Credentials(tokens.AccessToken, tokens.RefreshToken);
        }

        return new Credentials(accessToken, refreshToken);
    }
}
