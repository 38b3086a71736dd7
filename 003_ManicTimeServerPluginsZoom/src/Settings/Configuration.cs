namespace ManicTime.Server.Plugins.Zoom.Settings;

/// <summary>The Zoom OAuth app (setting <c>zoom.configuration</c>; the secret is stored encrypted).</summary>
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
