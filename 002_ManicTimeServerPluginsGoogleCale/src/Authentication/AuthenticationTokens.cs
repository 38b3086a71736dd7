/*
 * Token response body, bound by its JSON field names. ExpiresIn is the access token's lifetime in
 * seconds, as OAuth 2.0 defines it.
 */
using System.Text.Json.Serialization;

namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

public record AuthenticationTokens(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("refresh_token")] string RefreshToken);
