/*
 * Removes expired password resets once an hour, through a freshly scoped IUserService on each
 * pass. StartAsync arms a one-shot timer only when the injected user service reports CanEditUsers;
 * otherwise no pass ever runs. Each handler does one pass, logs failures, and restarts the timer
 * unless StopAsync has set _disposed, so passes never overlap.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Users
{
    public class RemoveElapsedPasswordResetsService : IStartupService
    {
        private readonly IScopedTaskRunner _scopedTaskRunner;
        /// <summary>
        /// Used only for the CanEditUsers check at start; each pass resolves its own IUserService
        /// from a new scope.
        /// </summary>
        private readonly IUserService _userService;
        private readonly System.Timers.Timer _timer;
        private bool _disposed;

        public RemoveElapsedPasswordResetsService(IScopedTaskRunner scopedTaskRunner, IUserService userService)
        {
            _scopedTaskRunner = scopedTaskRunner;
            _userService = userService;
            // One-shot timer: the handler restarts it after each pass, so the hour is counted from
            // the end of the previous pass.
            _timer = new System.Timers.Timer(TimeSpan.FromHours(1).TotalMilliseconds) { AutoReset = false };
            _timer.Elapsed += Timer_Elapsed;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            if (_disposed)
            {
                throw new InvalidOperationException("Object already disposed.");
            }
            // When user editing is not available the timer is never started and StartAsync still
            // reports success.
            if (_userService.CanEditUsers)
            {
                _timer.Start();
            }
            return Task.FromResult(StartupServiceStartResult.Ok);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (!_disposed)
            {
                _disposed = true;
                _timer.Dispose();
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Event handler, so it is async void and catches every exception itself.
        /// </summary>
        private async void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_disposed) return;
            try
            {
                using (Profiler.NewTask("RemoveAllExpiredPasswordResets"))
                {
                    // Runs with CancellationToken.None, so StopAsync does not interrupt a pass
                    // already under way.
                    await _scopedTaskRunner.ExecuteAsync<IUserService>(f => f.RemoveAllExpiredPasswordResetsAsync(CancellationToken.None), CancellationToken.None);
                }
            }
            catch (OperationCanceledException)
            {
                ApplicationLog.WriteInfo("RemoveAllExpiredPasswordResets cancelled.");
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // Re-arms only while the service has not been stopped.
                if (!_disposed)
                {
                    _timer.Start();
                }
            }
        }
    }
}
