/*
 * A startup service copies the single legacy ServerSettings document into global-scope app
 * settings once. It first checks that a document exists and whether it has a migration stamp. An
 * unstamped document is converted by the extension method and merged into global settings, and the
 * stamp is then saved. On any later start, a stamp older than 90 days causes the legacy document
 * to be deleted.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Settings;

public class MigrateFromServerSettingsToGlobalAppSettingsService : IStartupService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly DocumentDatabase _documentDatabase;
    private readonly IServerSettingsService _serverSettingsService;

    public MigrateFromServerSettingsToGlobalAppSettingsService(GlobalAppSettings globalAppSettings, 
        DocumentDatabase documentDatabase, IServerSettingsService serverSettingsService)
    {
        _globalAppSettings = globalAppSettings;
        _documentDatabase = documentDatabase;
        _serverSettingsService = serverSettingsService;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // SingleOrDefault gives null when no document exists, and it throws if more than one is
        // stored.
        ServerSettings serverSettings = (await _documentDatabase.GetAsync<ServerSettings>(DocumentQuery.All, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (serverSettings == null)
        {
            return StartupServiceStartResult.OK;
        }

        // Migrate settings
        if (!serverSettings.MigratedUtcDate.HasValue)
        {
            // Starting from an empty DynamicSettings means the merge carries only the values taken
            // from the legacy document.
            Shared.DynamicSettings dynamicSettings = new Shared.DynamicSettings().MigrateToGlobalAppSettings(serverSettings, _globalAppSettings.Defaults);
            await MergeDynamicSettingsWithGlobalAppSettings(_globalAppSettings, dynamicSettings);
            
            // The stamp is set only after the merge commits. If the merge fails, the document
            // stays unstamped and the migration runs again on the next start.
            serverSettings.MigratedUtcDate = DateTime.UtcNow;
            await _serverSettingsService.SaveAsync(serverSettings, cancellationToken).ConfigureAwait(false); // Save for possible codebase roll-back when migration not finished yet
        }

        // Delete after 3 months
        if (serverSettings.MigratedUtcDate.Value.AddDays(90) < DateTime.UtcNow)
        {
            // Reached only once the stamp is more than 90 days old. Until then the legacy document
            // is kept, even though it has already been migrated.
            await _documentDatabase.DeleteAsync<ServerSettings>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
        }

        return StartupServiceStartResult.OK;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(0);
    }
    
    /// <summary>
    /// The updater receives the serialized form of the settings. Nothing is stored until
    /// CommitAsync, and the using declaration disposes the updater afterwards.
    /// </summary>
    private async Task MergeDynamicSettingsWithGlobalAppSettings(GlobalAppSettings globalAppSettings, Shared.DynamicSettings dynamicSettings)
    {
        using IGlobalAppSettingsUpdater updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
        updater.Merge(dynamicSettings.Serialize());
        await updater.CommitAsync().ConfigureAwait(false);
    }

}
