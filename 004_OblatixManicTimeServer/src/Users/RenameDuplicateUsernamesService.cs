namespace Oblatix.ManicTime.Server.Users;

using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
///     <see cref="UserService.RenameDuplicateUsernamesAsync" /> for newly signed in users is already called by <see cref="UserMiddleware" />.
///     We use this class to check for old users from previous versions. Or if user somehow changed names while server was down.
/// </summary>
public class RenameDuplicateUsernamesService : IStartupService {
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly IUserService _userService;

    public RenameDuplicateUsernamesService(IUserService userService) {
        _userService = userService;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken) {
        // Fire-and-forget, so startup reports success without waiting for the rename. Only
        // StopAsync can cancel the work, because the startup token is not passed on.
        RenameDuplicateUsernamesAsync(_cancellationTokenSource.Token);
        return Task.FromResult(StartupServiceStartResult.Successful);
    }

    public Task StopAsync(CancellationToken cancellationToken) {
        // Cancelling ends the delay or the rename with OperationCanceledException, which is logged
        // as info.
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
        return Task.FromResult(true);
    }

    /// <summary>
    /// async void lets no exception reach a caller, so every failure must be caught and logged
    /// here.
    /// </summary>
    private async void RenameDuplicateUsernamesAsync(CancellationToken cancellationToken) {
        try {
            // Necessary after restart
            await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);

            using var trace = Profiler.NewTask($"{nameof(RenameDuplicateUsernamesService)}.RemoveDuplicateUsernames");
            await _userService.RenameDuplicateUsernamesAsync(cancellationToken);
        } catch (OperationCanceledException _) {
            ApplicationLog.WriteInfo($"Renaming duplicate usernames cancelled.");
        } catch (Exception e) {
            ApplicationLog.WriteError(e);
        }
    }
}
