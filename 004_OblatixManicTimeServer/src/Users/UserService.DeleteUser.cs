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
