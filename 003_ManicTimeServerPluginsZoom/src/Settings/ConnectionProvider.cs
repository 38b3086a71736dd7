/*
 * Builds the Zoom connection card from the settings snapshot in a ConnectionContext.
 * GetMyConnection checks that client credentials exist and that the stored timeline key still
 * matches a timeline, then offers either a disconnect or a connect action.
 * GetConnectionConfiguration offers configure, or remove and edit, depending on the same
 * credentials check. Both paths go through GetConnection, which adds the translated name and
 * description. The Lazy dependencies are resolved only on the branches that use them.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Timelines;
using System.Linq;

namespace ManicTime.Server.Plugins.Zoom.Settings;

public class ConnectionProvider : IMyConnectionProvider, IConnectionConfigurationProvider
{
    private readonly Lazy<GarbageCollector> _garbageCollector;
    private readonly Lazy<ConnectionUrls> _connectionUrls;
    private readonly Lazy<IE> _ie;

    public ConnectionProvider(
        Lazy<GarbageCollector> garbageCollector,
        Lazy<ConnectionUrls> connectionUrls,
        Lazy<IE> ie)
    {
        _garbageCollector = garbageCollector;
        _connectionUrls = connectionUrls;
        _ie = ie;
    }

    public Connection GetMyConnection(ConnectionContext context)
    {
        var appSettingsSnapshot = context.AppSettingsSnapshot;
        var scopes = appSettingsSnapshot.Scopes;

        var configuration = appSettingsSnapshot.GetZoomConfiguration(_ie.Value);
        // Valid means both ClientId and ClientSecret are non-null; a missing configuration gives
        // false through the ?. operator, and empty strings still count as valid.
        var isConfigurationValid = configuration?.ClientId != null && configuration.ClientSecret != null;

        var timelineKey = appSettingsSnapshot.GetZoomTimelineKey();
        // A stored key alone marks the connection as connected; the timeline it names is checked
        // separately below.
        var isConnected = timelineKey != null;

        Timeline selectedTimeline = null;

        if (timelineKey != null)
        {
            // SingleOrDefault throws if two timelines share the key; a null Timelines collection
            // leaves selectedTimeline null.
            selectedTimeline = context.Timelines?.SingleOrDefault(x => x.TimelineKey == timelineKey);
            if (selectedTimeline == null)
            {
                // This cleanup is started but not awaited, and it runs before the credentials
                // check, so it happens even when the method returns null. With selectedTimeline
                // still null, this call falls through to the connect card.
                _garbageCollector.Value.DeletePluginDataAsync(scopes).Forget();
            }
        }

        if (!isConfigurationValid)
        {
            // Missing credentials produce no card at all rather than a card with actions.
            return null;
        }

        // Example: key stored and timeline found gives the disconnect card; key stored but
        // timeline gone, or no key, gives the connect card.
        if (isConnected && selectedTimeline is not null)
        {
            return GetConnection(context, "zoom.descriptionIfConnected", new[]
            {
                new ConnectionAction(
                    context.Translation.GetValueOrDefault("zoom.disconnect"),
                    _connectionUrls.Value.ApiAction("disconnect"),
                    ConnectionActionType.Confirm)
            });
        }

        return GetConnection(context, "zoom.description", new[]
        {
            new ConnectionAction(
                    context.Translation?.GetValueOrDefault("zoom.connect"),
                    _connectionUrls.Value.OAuthUri(),
                    ConnectionActionType.Confirm)
        });
    }

    public Connection GetConnectionConfiguration(ConnectionContext context)
    {
        return GetConnection(context, "zoom.description", CreateConfigurationActions(context));
    }

    /// <summary>
    /// Missing credentials give a single Navigate action to the "configure" form. Otherwise remove
    /// is offered as a Confirm action with a warning text, and edit navigates to that same form.
    /// </summary>
    private ConnectionAction[] CreateConfigurationActions(ConnectionContext context)
    {
        var configuration = context.AppSettingsSnapshot.GetZoomConfiguration(_ie.Value);
        var isConfigurationValid = configuration?.ClientId != null && configuration.ClientSecret != null;

        if (!isConfigurationValid)
        {
            return new[]
            {
                new ConnectionAction(
                    context.Translation.GetValueOrDefault("zoom.configure"),
                    _connectionUrls.Value.ConnectionsConfigurationForm("configure"),
                    ConnectionActionType.Navigate)
            };
        }

        return new[]
        {
            new ConnectionAction(
                context.Translation.GetValueOrDefault("zoom.removeConnection"),
                _connectionUrls.Value.ApiAction("remove"),
                ConnectionActionType.Confirm,
                context.Translation.GetValueOrDefault("zoom.removeWarning")),
            new ConnectionAction(
                context.Translation.GetValueOrDefault("edit"),
                _connectionUrls.Value.ConnectionsConfigurationForm("configure"),
                ConnectionActionType.Navigate)
        };
    }

    /// <summary>
    /// The title is always the "zoom.name" translation; only the description key and the actions
    /// vary.
    /// </summary>
    private Connection GetConnection(
            ConnectionContext context,
            string descriptionTranslationKey,
            ConnectionAction[] actions)
    {

        return new Connection(
                context.Translation.GetValueOrDefault("zoom.name"),
                context.Translation.GetValueOrDefault(descriptionTranslationKey),
                actions);
    }
}
