/*
 * Removes the stored "zoom" settings for the given scopes. It opens an updater over those scopes,
 * deletes the key and commits; nothing is saved unless CommitAsync completes, and the updater is
 * disposed afterwards by the using declaration.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Server.Plugins.Zoom.Settings;

public class GarbageCollector
{
    private readonly GlobalAppSettings _appSettings;

    public GarbageCollector(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public async Task DeletePluginDataAsync(IReadOnlyList<SettingsScope> scopes)
    {
        using var updater = await _appSettings.GetUpdaterAsync(scopes.ToArray()).ConfigureAwait(false);
        updater.DeleteZoom();
        await updater.CommitAsync().ConfigureAwait(false);
    }
}
