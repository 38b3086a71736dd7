/*
 * Runs a recurring background pass that asks a freshly scoped IUserService to remove all
 * references to deleted users. StartAsync arms a one-shot one-minute timer. Each elapsed handler
 * does one pass, logs any failure, then re-arms the timer unless StopAsync has set _disposed, so
 * passes never overlap and each starts one minute after the previous one ends. StopAsync and the
 * re-arming step both lock on the timer, so a stop cannot interleave with a restart.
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
    public class DeleteDeletedUserReferencesService : IStartupService
    {
        private readonly IScopedTaskRunner _scopedTaskRunner;
        private readonly ServerStartupArguments _startupArguments;
        private readonly System.Timers.Timer _timer;
        private bool _disposed;

        public DeleteDeletedUserReferencesService(IScopedTaskRunner scopedTaskRunner, ServerStartupArguments startupArguments)
        {
            _scopedTaskRunner = scopedTaskRunner;
            _startupArguments = startupArguments;
            // With AutoReset off the timer fires once per Start, and the handler's finally block
            // restarts it, so the minute is counted from the end of one pass.
            _timer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds) { AutoReset = false };
            _timer.Elapsed += Timer_Elapsed;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // A disposed timer cannot be restarted, so starting again after StopAsync is rejected.
            if (_disposed)
            {
                throw new InvalidOperationException("Object already disposed.");
            }
            _timer.Start();
            return Task.FromResult(StartupServiceStartResult.Ok);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Pairs with the lock in the handler's finally block, so the timer is never started
            // again once it has been disposed here.
            lock (_timer)
            {
                if (!_disposed)
                {
                    _disposed = true;
                    _timer.Dispose();
                }
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// The method is async void because it is an event handler, so every exception is caught
        /// inside it; no caller exists to observe one.
        /// </summary>
        private async void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Skips a tick that fires after StopAsync has run.
            if (_disposed) return;
            try
            {
                using (Profiler.NewTask("RemoveUserReferences"))
                {
                    // CancellationToken.None means a running pass is not interrupted by StopAsync,
                    // which only prevents the next pass.
                    await _scopedTaskRunner.ExecuteAsync<IUserService>(f => f.RemoveAllDeletedUserReferencesAsync(CancellationToken.None), CancellationToken.None);
                }
            }
            catch (OperationCanceledException)
            {
                ApplicationLog.WriteInfo("Delete cancelled.");
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                lock (_timer)
                {
                    if (!_disposed)
                    {
                        _timer.Start();
                    }
                }
            }
        }
    }
}
