using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly ITimelineService _timelineService;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken = default)
    {
        foreach (var leaveType in await _leaveTypeDatabase.GetByUserAsync(userId, cancellationToken))
            await _leaveService.DeleteLeaveTypeAsync(leaveType.Id, cancellationToken);

        await DeleteUserAsync(userId, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken = default)
    {
        await _serverRoleDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
        await _teamDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
        await _leaveService.RemoveAllDeletedUserReferencesAsync(cancellationToken);
    }

    public async Task RemoveCustomWorkTimeForAllUsers(int userId,
        CancellationToken cancellationToken)
    {
        var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot(null, false);
        var useUserUpdater =
            globalAppSettingsSnapshot.AuthenticationType() == "OpenIdConnect" &&
            globalAppSettingsSnapshot.Get<bool>("multitenancy.enabled");

        using var result = useUserUpdater
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        var customWorkTime = result.GetWorkTimeCustomWorkTime();

        var removedCustomWorkTimes = customWorkTime.Where(_ => _.OwnerId == userId).ToArray();
        if (removedCustomWorkTimes.Any())
        {
            customWorkTime.RemoveRange(removedCustomWorkTimes);

            result.SetWorkTimeCustomWorkTime(customWorkTime);

            await result.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task DeleteUserTimelines(
        int userId, CancellationToken cancellationToken)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken)
            .ConfigureAwait(false);

        var userTimelines = timelines.Where(_ => _.OwnerId == userId);

        foreach (var timeline in userTimelines)
#pragma warning disable CS0618
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser",
#pragma warning restore CS0618
                    environment: null,
                    cancellationToken)
                .ConfigureAwait(false);
    }

    public async Task DeleteUserAsync(int userId, CancellationToken cancellationToken)
    {
        // Inputs: userId — целевой пользователь; cancellationToken — токен отмены.
        // Side effects: удаляет пользователя по userId, снимает его с ролей и команд, удаляет связанные
        // настройки, удаляет данные таймлайна, данные отпуска в scope пользователя,
        // скриншоты пользователя и сбрасывает per-user appsettings.
        // Returns: задача без результата.
        using var dbOpTask = Profiler.Task("UserService.RemoveAllUserReferences");

        // = 0.1. Удаляем данные пользователя из таймлайна.
        await DeleteUserTimelines(userId, cancellationToken).ConfigureAwait(false);

        // = 0.2. Удаляем пользователя из всех ролей.
        await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(userId, cancellationToken);

        // = 0.3. В tenant scope пользователя удаляем его данные отпусков; без мультитенантности — и типы отпусков.
        using ( var scope = _tenantScopeFactory.Create(userId) )
        {
            await _leaveService.DeleteAllForUserAsync(userId, cancellationToken);

            if ( _multitenancySettings.Enabled ) {
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
            }
        }

        // = 0.4. Удаляем пользователя из всех команд.
        {
            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            foreach ( var team in teams )
            {
                if ( ! team.Members.Any(x => x.UserId == userId) )
                {
                    continue;
                }

                await _teamDatabase.SaveAsync(team.RemoveMember(userId), cancellationToken).ConfigureAwait(false);
            }
        }

        // = 0.5. Удаляем пользовательские настройки рабочего времени.
        await RemoveCustomWorkTimeForAllUsers(userId, cancellationToken).ConfigureAwait(false);
        
        // = 0.6. Удаляем скриншоты пользователя.
        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(userId.ToString(), cancellationToken).ConfigureAwait(false);

        // = 1. Удаляем пользователя.
        await _userDatabase.DeleteAsync(userId, cancellationToken).ConfigureAwait(false);

        // = 2. Сбрасываем индивидуальные настройки приложения для пользовательского scope.
        using var settingsUpdater = await _globalAppSettings.GetUpdaterAsync(
            new[] { new SettingsScope("User", userId.ToString()) }, null, cancellationToken).ConfigureAwait(false);
        var rootKeys = settingsUpdater.GetAllRootKeys();
        foreach ( var rootKey in rootKeys )
        {
            settingsUpdater.Delete(rootKey);
        }
        await settingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
