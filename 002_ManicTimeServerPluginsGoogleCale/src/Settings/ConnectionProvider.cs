/*
 * Describes the calendar plugin on the user's connections page and on the configuration page. Both
 * methods read the stored configuration from the settings snapshot. The plugin counts as
 * configured only when both the client id and the client secret are present. Labels come from the
 * context's translations, and URLs come from the shared ConnectionUrls, which is resolved on first
 * use.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins.Connections;

namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

public class ConnectionProvider : IMyConnectionProvider, IConnectionConfigurationProvider
{
    private readonly Lazy<ConnectionUrls> _connectionUrls;
    private readonly Lazy<IE> _ie;

    public ConnectionProvider(Lazy<ConnectionUrls> connectionUrls, Lazy<IE> ie)
    {
        _connectionUrls = connectionUrls;
        _ie = ie;
    }

    public Connection GetMyConnection(ConnectionContext context)
    {
        var configuration = context.AppSettingsSnapshot.GetGoogleCalendarConfiguration(_ie.Value);
        // Without both credentials, the connection is not shown to users at all.
        if (configuration?.ClientId == null || configuration.ClientSecret == null)
        {
            return null;
        }

        var timelineKey = context.AppSettingsSnapshot.GetGoogleCalendarTimelineKey();
        // The user counts as connected when a timeline key is stored and one of the context's
        // timelines has that key. Through the == true comparison, a null timeline list counts as
        // not connected. Connected users get settings and disconnect actions; everyone else gets a
        // connect action.
        if (timelineKey != null && context.Timelines?.Any(a => a.TimelineKey == timelineKey) == true)
        {
            return GetConnection(context, "googleCalendar.descriptionIfConnected", new[]
            {
                new ConnectionAction(context.Translation.GetValueOrDefault("googleCalendar.settings"),
                    $"{ConnectionUrls.MyConnections}/{_connectionUrls.Value.PluginId}/settings", ConnectionActionType.Navigate),
                new ConnectionAction(context.Translation.GetValueOrDefault("googleCalendar.disconnect"),
                    _connectionUrls.Value.ApiAction("disconnect"), ConnectionActionType.Confirm)
            });
        }

        return GetConnection(context, "googleCalendar.description", new[]
        {
            new ConnectionAction(context.Translation.GetValueOrDefault("googleCalendar.connect"),
                _connectionUrls.Value.OAuthUri(), ConnectionActionType.Confirm)
        });
    }

    public Connection GetConnectionConfiguration(ConnectionContext context)
    {
        var configuration = context.AppSettingsSnapshot.GetGoogleCalendarConfiguration(_ie.Value);
        // The same navigate action is labelled configure before setup and edit after it.
        var configure = new ConnectionAction(configuration?.ClientId == null || configuration.ClientSecret == null
                ? context.Translation.GetValueOrDefault("googleCalendar.configure")
                : context.Translation.GetValueOrDefault("edit"),
            _connectionUrls.Value.ConnectionsConfigurationForm("configure"), ConnectionActionType.Navigate);

        // Once the plugin is configured, a remove action with a warning text is listed ahead of
        // the edit action.
        return GetConnection(context, "googleCalendar.description", configuration?.ClientId == null || configuration.ClientSecret == null
            ? new[] { configure }
            : new[]
            {
                new ConnectionAction(context.Translation.GetValueOrDefault("googleCalendar.removeConnection"),
                    _connectionUrls.Value.ApiAction("remove"), ConnectionActionType.Confirm,
                    context.Translation.GetValueOrDefault("googleCalendar.removeWarning")),
                configure
            });
    }

    private static Connection GetConnection(ConnectionContext context, string descriptionKey, ConnectionAction[] actions) =>
        new(context.Translation.GetValueOrDefault("googleCalendar.name"), context.Translation.GetValueOrDefault(descriptionKey), actions);
}
