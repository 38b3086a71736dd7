/*
 * Caches Google access tokens in memory, keyed by the refresh token that produced them, so callers
 * can reuse a token until shortly before it expires. A lookup removes an entry and reports a miss
 * once that entry is inside a five-minute margin before expiry.
 */
using Oblatix.ManicTime.Shared;

namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

public class AccessTokenCache
{
    private readonly LruCache<string, (string, DateTime)> _tokens;

    public void Add(string refreshToken, string accessToken, DateTime expirationUtcTime)
    {
        _tokens[refreshToken] = (accessToken, expirationUtcTime);
    }

    public bool TryGetValidToken(string refreshToken, out string token)
    {
        if (_tokens.TryGetValue(refreshToken, out var pair))
        {
            var expireSlack = TimeSpan.FromMinutes(5);
            // A token expiring at 12:04 and checked at 12:00 fails, because 12:04 is before 12:05,
            // so a token is never handed out just before it lapses.
            if (pair.Item2 < DateTime.UtcNow.Add(expireSlack))
            {
                _tokens.Remove(refreshToken);
                    
                token = null;
                return false;
            }
                
            token = pair.Item1;
            return true;
        }

        token = null;
        return false;
    }

    public AccessTokenCache()
    {
        // The LRU cache gets its own one-hour expiration, separate from each token's own expiry
        // time.
        _tokens = new LruCache<string, (string, DateTime)>(expirationTime: TimeSpan.FromHours(1));
    }
}
