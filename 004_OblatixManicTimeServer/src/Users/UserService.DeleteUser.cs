using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// References are removed before the user row is deleted, and the user's settings scope is
    /// cleared last.
    /// </summary>
    public async Task DeleteUserAsync(int userId, CancellationToken cancellationToken)
    {
        using var dbOpTask = Profiler.Task("UserService.RemoveAllUserReferences");

        // Delete the user's timelines.
        await DeleteUserTimelinesAsync(userId, cancellationToken).ConfigureAwait(false);

        // Remove the user from all roles.
        await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(userId, cancellationToken);

        // Delete the user's leaves in the user's tenant scope; with multitenancy also the tenant's leave types.
        using ( var scope = _tenantScopeFactory.Create(userId) )
        {
            await _leaveService.DeleteAllForUserAsync(userId, cancellationToken);

            if ( _multitenancySettings.Enabled ) {
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
            }
        }

        // Remove the user from all teams.
        {
            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            foreach ( var team in teams )
            {
                // Teams without the user are skipped, so only changed teams are saved.
                if ( ! team.Members.Any(x => x.UserId == userId) )
                {
                    continue;
                }

                await _teamDatabase.SaveAsync(team.RemoveMember(userId), cancellationToken).ConfigureAwait(false);
            }
        }

        // Delete the user's custom work time settings.
        await RemoveCustomWorkTimeOfUser(userId, cancellationToken).ConfigureAwait(false);
        
        // Delete the user's screenshots.
        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(userId.ToString(), cancellationToken).ConfigureAwait(false);

        // Delete the user.
        await _userDatabase.DeleteAsync(userId, cancellationToken).ConfigureAwait(false);

        // Reset the settings of the user's scope.
        using var settingsUpdater = await _globalAppSettings.GetUpdaterAsync(
            new[] { new SettingsScope("User", userId.ToString()) }, null, cancellationToken).ConfigureAwait(false);
        // Deletes every root key in this user's scope, then commits once.
        var rootKeys = settingsUpdater.GetAllRootKeys();
        foreach ( var rootKey in rootKeys )
        {
            settingsUpdater.Delete(rootKey);
        }
        await settingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
