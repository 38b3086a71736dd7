/*
 * Keeps team device memberships in step when a timeline environment is renamed. Start subscribes
 * to the environment database's save notifications on a task pool scheduler, and Stop disposes
 * that subscription. When a save changes the display name, the handler works out each cached
 * timeline's device name before and after the save. It then sends each distinct owner, old name
 * and new name to TeamDeviceMemberUpdater, one at a time under an async lock.
 * DeviceNameChangeWatcherService hooks Start and Stop into application startup and shutdown.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Timelines.Caching;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Server.Teams;

public class DeviceNameChangeWatcher
{
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TeamDeviceMemberUpdater _teamDeviceMemberUpdater;
    private readonly ITimelineCache _timelineCache;

    /// <summary>
    /// Null until Start runs, so Stop uses a null-conditional dispose and is harmless when called
    /// first.
    /// </summary>
    private IDisposable _timelineEnvironmentSavedSubscription;
    /// <summary>
    /// Notifications can arrive while an earlier async handler is still awaiting, so this lock
    /// makes the update bodies run one after another.
    /// </summary>
    private readonly AsyncLock _asyncLock = new();

    public DeviceNameChangeWatcher(TimelineEnvironmentDatabase timelineEnvironmentDatabase, TeamDeviceMemberUpdater teamDeviceMemberUpdater, ITimelineCache timelineCache)
    {
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _teamDeviceMemberUpdater = teamDeviceMemberUpdater;
        _timelineCache = timelineCache;
    }

    public void Start()
    {
        _timelineEnvironmentSavedSubscription = _timelineEnvironmentDatabase.Observe().ObserveOn(Schedulers.TaskPool).Subscribe(OnTimelineEnvironmentSaved);
    }

    public void Stop()
    {
        _timelineEnvironmentSavedSubscription?.Dispose();
    }

    /// <summary>
    /// The method is async void, so nothing awaits it; the try/catch means a failure is only logged
    /// and does not escape from the subscription callback.
    /// </summary>
    private async void OnTimelineEnvironmentSaved(TimelineEnvironmentSaved value)
    {
        using var _ = Profiler.NewTask(nameof(OnTimelineEnvironmentSaved));

        try
        {
            // Either snapshot may be null, and then its display name is null too.
            var oldDisplayName = value.TimelineEnvironmentBeforeSave?.GetDisplayName();
            var newDisplayName = value.TimelineEnvironmentAfterSave?.GetDisplayName();
            // Only the environment's own display name is compared here; if it is unchanged, no
            // per-timeline device names are worked out.
            if (oldDisplayName.EqualsIgnoringCase(newDisplayName))
            {
                return;
            }

            using (await _asyncLock.LockAsync(CancellationToken.None).ConfigureAwait(false))
            {
                // Distinct on the anonymous type compares by value. For example, three timelines
                // of owner 5 that all go from "PC1" to "Laptop" collapse into one update, and rows
                // whose device name did not change are then dropped.
                var environmentChanges = _timelineCache.Timelines
                    .Where(a => a.EnvironmentId == value.EnvironmentId)
                    .Select(a => new
                    {
                        OldDeviceName = a.GetDeviceDisplayName(value.TimelineEnvironmentBeforeSave),
                        NewDeviceName = a.GetDeviceDisplayName(value.TimelineEnvironmentAfterSave),
                        OwnerId = a.OwnerId
                    })
                    .Distinct().Where(a => !a.OldDeviceName.EqualsIgnoringCase(a.NewDeviceName))
                    .ToArray();

                foreach (var environmentChange in environmentChanges)
                {
                    // CancellationToken.None is used, so updates that have started are not
                    // cancelled by shutdown.
                    await _teamDeviceMemberUpdater.UpdateTeamDeviceMembersAsync(environmentChange.OwnerId, environmentChange.OldDeviceName, environmentChange.NewDeviceName, CancellationToken.None).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }
}

public class DeviceNameChangeWatcherService : IStartupService
{
    private readonly DeviceNameChangeWatcher _deviceChangeWatcher;

    public DeviceNameChangeWatcherService(DeviceNameChangeWatcher deviceChangeWatcher)
    {
        _deviceChangeWatcher = deviceChangeWatcher;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _deviceChangeWatcher.Start();
        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _deviceChangeWatcher.Stop();
        // Task.FromResult(true) serves only as an already completed Task.
        return Task.FromResult(true);
    }
}
