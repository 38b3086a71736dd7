/*
 * Access token plus the refresh token to pass on the next call.
 */
namespace ManicTime.Server.Plugins.Zoom.Authentication;

public record Credentials(string AccessToken, string RefreshToken);
