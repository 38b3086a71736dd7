/*
 * Runs the mail job on a timer. A one-minute tick passes only on minutes divisible by 15. A flag
 * set under a lock lets one run go at a time. Each run resolves a Mailer in a new scope and calls
 * SendMailsAsync. Errors are logged, and StopAsync disposes and clears the timer, so later ticks
 * return early.
 */
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailerService : IStartupService
    {
        private readonly object _syncRoot = new object();
        private readonly IScopedTaskRunner _scopedTaskRunner;
        private System.Timers.Timer _timer;
        private bool _isRunning;

        public MailerService(IScopedTaskRunner scopedTaskRunner)
        {
            _scopedTaskRunner = scopedTaskRunner;

            // The timer is set up here but ticks only after StartAsync starts it.
            _timer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            _timer.Elapsed += (a, c) => OnTimerElapsed();
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _timer.Start();

            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }

            return Task.FromResult(true);
        }

        private async void OnTimerElapsed()
        {
            lock (_syncRoot)
            {
                // A null timer means the service has stopped. _isRunning skips ticks while an
                // earlier send is still in progress.
                if (_timer == null || _isRunning)
                    return;

                // every 15 minutes start job
                var minutes = DateTime.Now.Minute;
                // Only minutes 0, 15, 30 and 45 pass. For example, a tick at minute 7 returns
                // without work.
                if (minutes > 0 && minutes % 15 != 0)
                    return; // skip

                // The flag is set inside the lock, so two ticks cannot both pass the check.
                _isRunning = true;
            }

            try
            {
                using (Profiler.NewTask("Mailer"))
                {
                    // Each run gets its own scope, so per-scope services such as Mailer are fresh
                    // every time.
                    await _scopedTaskRunner.ExecuteAsync<Mailer>(a => a.SendMailsAsync(CancellationToken.None), CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // The flag is cleared in finally, so a failed run does not block later ones.
                _isRunning = false;
            }
        }
    }
}
