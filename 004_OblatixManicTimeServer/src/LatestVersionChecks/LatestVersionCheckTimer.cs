/*
 * Startup service that, unless disabled in settings, asks the latest-version checker for the
 * newest version once at startup and then once a day. Each check first reads cache statistics from
 * the timeline and activity-report databases, formats them as entry and in-memory counts, and
 * passes both strings to the checker. Checks run fire-and-forget from the timer's threads, using a
 * cancellation source linked to the startup token and cancelled by StopAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Timelines;
using Timer = System.Timers.Timer;

namespace Oblatix.ManicTime.Server.LatestVersionChecks
{
    public class LatestVersionCheckTimer : IStartupService
    {
        private readonly LatestVersionChecker _latestVersionChecker;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly ITimelineDatabase _timelineDatabase;

        public bool Enabled { get; private set; }
        /// <summary>
        /// One day in milliseconds, 86,400,000, the unit System.Timers.Timer expects.
        /// </summary>
        private readonly double _checkInterval = TimeSpan.FromDays(1).TotalMilliseconds;
        private CancellationTokenSource _cancellationTokenSource;
        private Timer _versionCheckTimer;

        public LatestVersionCheckTimer(LatestVersionChecker latestVersionChecker,
            IGlobalAppSettingsSnapshot appSettingsSnapshot, IActivityReportDatabase activityReportDatabase,
            ITimelineDatabase timelineDatabase)
        {
            _latestVersionChecker = latestVersionChecker;
            _appSettingsSnapshot = appSettingsSnapshot;
            _activityReportDatabase = activityReportDatabase;
            _timelineDatabase = timelineDatabase;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // A missing setting counts as enabled.
            Enabled = _appSettingsSnapshot.Get<bool?>("automaticVersionCheck.enabled") ?? true;
            if (Enabled)
            {
                _cancellationTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _versionCheckTimer = new Timer(_checkInterval);
                _versionCheckTimer.Elapsed += VersionCheckTimer_Elapsed;
                _versionCheckTimer.Start();

                // The timer's first tick comes only after a full day, so one check is started
                // right away; its task is not awaited.
                CheckForLatestVersionAsync(_cancellationTokenSource.Token).Forget();
            }
            else
            {
                ApplicationLog.WriteInfo("Automatic version check disabled.");
            }
            // Reported as started whether or not checks are enabled.
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The timer is disposed before cancelling so no new tick starts a check on an
            // already-cancelled token; both are null when checks were disabled.
            _versionCheckTimer?.Dispose();
            _cancellationTokenSource?.Cancel();
            return Task.FromResult(true);
        }

        private void VersionCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CheckForLatestVersionAsync(_cancellationTokenSource.Token).Forget();
        }

        /// <summary>
        /// The token reaches only the two cache reads; the checker's HTTP request is not tied to
        /// it.
        /// </summary>
        private async Task CheckForLatestVersionAsync(CancellationToken cancellationToken)
        {
            var coreServer = await GetCoreServerInfoAsync(cancellationToken)
                .ConfigureAwait(false);
            var reportsServer = await GetReportsServerInfoAsync(cancellationToken)
                .ConfigureAwait(false);
            await _latestVersionChecker.CheckForLatestVersion(coreServer, reportsServer)
                .ConfigureAwait(false);
        }

        private async Task<string> GetReportsServerInfoAsync(CancellationToken cancellationToken)
        {
            var activityReportCacheInfo = await _activityReportDatabase.GetCacheInfoAsync(cancellationToken)
                .ConfigureAwait(false);
            // Formats as entries/in-memory count, e.g. 1200 entries with 300 held in memory gives
            // "1200/300".
            return $"{activityReportCacheInfo.EntryCount}/{activityReportCacheInfo.MemoryCacheCount}";
        }

        private async Task<string> GetCoreServerInfoAsync(CancellationToken cancellationToken)
        {
            var timelineCacheInfo = await _timelineDatabase.GetCacheInfoAsync(cancellationToken)
                .ConfigureAwait(false);
            return $"{timelineCacheInfo.EntryCount}/{timelineCacheInfo.MemoryCacheCount}";
        }
    }
}
