/*
 * Client credentials of the Google OAuth app. RedirectUri is optional, and TestConnection fills it
 * through a with expression when it is null.
 */
namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

public record Configuration
{
    public Configuration(string clientId, string clientSecret, string redirectUri = null)
    {
        ClientId = clientId;
        ClientSecret = clientSecret;
        RedirectUri = redirectUri;
    }

    public string ClientId { get; init; }
    public string ClientSecret { get; init; }

    public string RedirectUri { get; init; }
}
