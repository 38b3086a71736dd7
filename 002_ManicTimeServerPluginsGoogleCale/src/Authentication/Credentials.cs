/*
 * The access and refresh token pair that the authentication step produces.
 */
namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

public record Credentials(string AccessToken, string RefreshToken);
