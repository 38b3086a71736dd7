namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

/// <summary>The Google OAuth client (setting <c>googleCalendar.configuration</c>; the secret is stored encrypted).</summary>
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

    /// <summary>None: the server's own redirect endpoint.</summary>
    public string RedirectUri { get; init; }
}
