/*
 * Caches access tokens keyed by the refresh token that produced them, each with its UTC expiry,
 * and returns one only while it has more than five minutes left. A stale entry is dropped on
 * lookup so the caller fetches a new token.
 */
using Oblatix.ManicTime.Shared;

namespace ManicTime.Server.Plugins.Zoom.Authentication;

public class AccessTokenCache
{
    private readonly LruCache<string, (string token, DateTime expiration)> _tokens;

    public AccessTokenCache()
    {
        _tokens =
            new LruCache<string, (string token, DateTime expiration)>(expirationTime: TimeSpan.FromHours(1));
    }

    public void Add(string refreshToken, string accessToken, DateTime expirationUtcTime)
    {
        _tokens[refreshToken] = (accessToken, expirationUtcTime);
    }

    public bool TryGetValidToken(string refreshToken, out string token)
    {
        var isKnown = _tokens.TryGetValue(refreshToken, out var entry);
        if (!isKnown)
        {
            token = null;
            return false;
        }

        // A token expiring in 4 minutes fails the check and is removed.
        var buffer = TimeSpan.FromMinutes(5);
        if (entry.expiration < DateTime.UtcNow.Add(buffer))
        {
            _tokens.Remove(refreshToken);

            token = null;
            return false;
        }

        token = entry.token;
        return true;
    }
}
