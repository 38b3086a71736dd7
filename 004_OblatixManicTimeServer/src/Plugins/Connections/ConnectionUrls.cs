namespace Oblatix.ManicTime.Server.Plugins.Connections;

/// <summary>
/// The addresses of a plug-in's connection: its API actions (<c>ui-api/plugins/{id}/{name}</c>), the shared OAuth redirect
/// endpoint and the web application's pages.
/// </summary>
public class ConnectionUrls
{
    public const string MyConnections = "private/administration/myConnections";
    public const string ConnectionsConfiguration = "private/administration/connections";
    public const string OAuthRedirect = "ui-api/plugins/oauth";

    public ConnectionUrls(string pluginId)
    {
        PluginId = pluginId;
    }

    public string PluginId { get; }

    public string ApiAction(string name) => $"ui-api/plugins/{PluginId}/{name}";

    public string OAuthUri() => ApiAction("oauthuri");

    public string EditConfiguration() => ApiAction("editconfiguration");

    public string RedirectUriEndpoint() => OAuthRedirect;

    public string ConnectionsConfigurationForm(string name) => $"{ConnectionsConfiguration}/{PluginId}/{name}";

    /// <summary>The page that shows a failed connection.</summary>
    public string ErrorPage() => $"{MyConnections}/error/{PluginId}";
}
