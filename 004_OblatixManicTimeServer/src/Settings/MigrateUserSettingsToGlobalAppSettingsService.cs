/*
 * A startup service moves each user's legacy tag key shortcuts into user-scoped global app
 * settings. Users who are not yet stamped get their own updater, which writes and commits the
 * converted shortcuts. The user document is then stamped with MigratedUtc and saved, so later
 * starts skip that user.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;
using System;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Settings;

public class MigrateUserSettingsToGlobalAppSettingsService : IStartupService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly MigrateLegacyUserSettingsDatabase _userSettingsDatabase;

    public MigrateUserSettingsToGlobalAppSettingsService(GlobalAppSettings globalAppSettings, MigrateLegacyUserSettingsDatabase userSettingsDatabase)
    {
        _globalAppSettings = globalAppSettings;
        _userSettingsDatabase = userSettingsDatabase;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        UserSettings[] userSettingsArray = await _userSettingsDatabase.GetSettingsForAllUsers(cancellationToken).ConfigureAwait(false);
        // Only null is handled here. An empty array just runs the loop zero times.
        if (userSettingsArray == null)
        {
            return StartupServiceStartResult.OK;
        }

        foreach (UserSettings userSetting in userSettingsArray)
        {
            if (!userSetting.MigratedUtc.HasValue)
            {
                // The scope is per user: an OwnerId of 42 gives the scope ("User", "42").
                using (IGlobalAppSettingsUpdater updater =
                       await _globalAppSettings.GetUpdaterAsync(
                           new[] { new SettingsScope("User", userSetting.OwnerId.ToString()) },
                           null, cancellationToken))
                {
                    updater.SetTaggingKeyShortcuts(userSetting.TagKeyShortcuts.Select(TagShortcut.FromTagKeyShortcut)
                        .ToArray());

                    await updater.CommitAsync(cancellationToken);
                }

                // The stamp comes after the commit. If a failure happens before the commit, the
                // user stays unmigrated and is retried on the next start.
                userSetting.MigratedUtc = DateTime.UtcNow;
                await _userSettingsDatabase.SaveSettings(userSetting, cancellationToken).ConfigureAwait(false);
            }
        }

        return StartupServiceStartResult.OK;

    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(0);
    }
}
