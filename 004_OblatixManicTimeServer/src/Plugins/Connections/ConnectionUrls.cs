/*
 * Builds relative URLs for one plugin's connection pages and API actions from its id, alongside
 * fixed paths that all plugins share.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections;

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

    /// <summary>
    /// For example, PluginId "demo" with name "oauthuri" gives ui-api/plugins/demo/oauthuri.
    /// </summary>
    public string ApiAction(string name) => $"ui-api/plugins/{PluginId}/{name}";

    public string OAuthUri() => ApiAction("oauthuri");

    public string EditConfiguration() => ApiAction("editconfiguration");

    /// <summary>
    /// This endpoint is the same for every plugin and does not contain PluginId.
    /// </summary>
    public string RedirectUriEndpoint() => OAuthRedirect;

    /// <summary>
    /// For example, PluginId "demo" and name "setup" give
    /// private/administration/connections/demo/setup.
    /// </summary>
    public string ConnectionsConfigurationForm(string name) => $"{ConnectionsConfiguration}/{PluginId}/{name}";

    public string ErrorPage() => $"{MyConnections}/error/{PluginId}";
}
