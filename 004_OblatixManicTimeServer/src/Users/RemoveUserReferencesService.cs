/*
 * Removes references to deleted users on a repeating one-minute timer, each pass using a freshly
 * scoped IUserService. The timer keeps firing while a pass runs; _isRunning, checked and set under
 * _syncRoot, makes those ticks return at once. StopAsync disposes the timer and clears the field,
 * and the handler treats a null timer as stopped.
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
    public class RemoveUserReferencesService : IStartupService
    {
        private readonly IScopedTaskRunner _scopedTaskRunner;
        private readonly ServerStartupArguments _startupArguments;
        private System.Timers.Timer _timer;
        private bool _isRunning;
        private readonly object _syncRoot = new object();

        public RemoveUserReferencesService(IScopedTaskRunner scopedTaskRunner, ServerStartupArguments startupArguments)
        {
            _scopedTaskRunner = scopedTaskRunner;
            _startupArguments = startupArguments;
            // AutoReset keeps its default of true here, so ticks continue during a pass and the
            // _isRunning flag prevents overlap.
            _timer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            _timer.Elapsed += (sender, args) => OnTimerElapsed();
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _timer.Start();
            return Task.FromResult(StartupServiceStartResult.Ok);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (_timer != null)
            {
                _timer.Dispose();
                // Clearing the field is what the handler reads as the stop signal.
                _timer = null;
            }
            return Task.FromResult(true);
        }

        private async void OnTimerElapsed()
        {
            lock (_syncRoot)
            {
                // For example, if a pass takes 90 seconds, the tick at 60 s finds _isRunning set
                // and returns, and the next pass begins on the tick at 120 s.
                if (_timer == null || _isRunning) return;
                _isRunning = true;
            }
            try
            {
                using (Profiler.NewTask("RemoveUserReferences"))
                {
                    await _scopedTaskRunner.ExecuteAsync<IUserService>(o => o.RemoveAllDeletedUserReferencesAsync(CancellationToken.None), CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // Cleared in finally so that a failed pass does not block all later ticks.
                _isRunning = false;
            }
        }
    }
}
