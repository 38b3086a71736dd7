/*
 * Keeps activity reports in step with their timelines on a background loop. Each stored-changes
 * notification, plus one at start, releases a semaphore. The loop drains pending releases so a
 * burst triggers one pass, which updates every report behind its timeline's last change and
 * deletes reports whose timeline is gone. After each report update, the shared _updated task is
 * completed and replaced, which wakes WaitForReportAsync callers to re-read the report position.
 * StopAsync ends the subscription and then the loop.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Reporting;

public class ReportService : IStartupService
{
	private readonly ITimelineService _timelineService;
	private readonly SqlActivityReportDatabase _activityReportDatabase;
	private readonly IObservable<TimelineChangesStored> _changesStored;
	private readonly SemaphoreSlim _pending = new(0);
	/// <summary>
	/// Swapped atomically after each report update, and the old instance is completed; asynchronous
	/// continuations keep waiters off the update loop.
	/// </summary>
	private TaskCompletionSource _updated = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private CancellationTokenSource _stop;
	private IDisposable _subscription;
	private Task _run;

	public ReportService(ITimelineService timelineService, SqlActivityReportDatabase activityReportDatabase, IObservable<TimelineChangesStored> changesStored)
	{
		_timelineService = timelineService;
		_activityReportDatabase = activityReportDatabase;
		_changesStored = changesStored;
	}

	public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		_stop = new CancellationTokenSource();
		_subscription = _changesStored.Subscribe(_ => _pending.Release());
		_run = Task.Run(() => RunAsync(_stop.Token));
		_pending.Release();
		return Task.FromResult(StartupServiceStartResult.Started);
	}

	public async Task StopAsync(CancellationToken cancellationToken)
	{
		_subscription?.Dispose();
		_stop?.Cancel();
		if (_run != null)
		{
			// The no-op continuation absorbs the loop's cancellation or fault, so waiting for it
			// does not throw.
			await _run.ContinueWith(_ => { }, CancellationToken.None).ConfigureAwait(false);
		}
	}

	public async Task<Report> WaitForReportAsync(string reportName, string publishKey, RandomSequence changeId, TimeSpan timeout, CancellationToken cancellationToken)
	{
		var deadline = DateTime.UtcNow + timeout;
		while (true)
		{
			// The task is taken before reading the report, so an update finishing between the read
			// and the wait still wakes this call.
			var updated = _updated.Task;
			var report = await _activityReportDatabase.GetReportAsync(publishKey, cancellationToken).ConfigureAwait(false);
			var remaining = deadline - DateTime.UtcNow;
			// Returns at once without a change id, when the report has reached that sequence, or
			// at the deadline even if the report is still behind or null.
			if (changeId == null || report?.SubscriptionPosition?.Sequence >= changeId.Sequence || remaining <= TimeSpan.Zero)
			{
				return report;
			}

			// WhenAny does not throw for a cancelled delay, hence the explicit check after it.
			await Task.WhenAny(updated, Task.Delay(remaining, cancellationToken)).ConfigureAwait(false);
			cancellationToken.ThrowIfCancellationRequested();
		}
	}

	private async Task RunAsync(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				await _pending.WaitAsync(cancellationToken).ConfigureAwait(false);
				// Consuming the leftover releases collapses many notifications into one update
				// pass.
				while (_pending.CurrentCount > 0)
				{
					await _pending.WaitAsync(cancellationToken).ConfigureAwait(false);
				}

				await UpdateReportsAsync(cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				return;
			}
			catch (Exception e)
			{
				// Errors are logged and the loop goes back to waiting for the next notification.
				ApplicationLog.WriteError("Updating the activity reports failed: " + e);
			}
		}
	}

	private async Task UpdateReportsAsync(CancellationToken cancellationToken)
	{
		var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
		var reports = await _activityReportDatabase.GetReportsAsync(null, cancellationToken).ConfigureAwait(false);
		var positions = reports.ToDictionary(a => a.PublishKey, a => a.SubscriptionPosition?.Sequence ?? 0);
		// A timeline without a report has position 0, so any timeline with at least one change is
		// passed to UpdateReportAsync.
		foreach (var timeline in timelines.Where(a => a.GetLastChangeId() != null && positions.GetValueOrDefault(a.PublishKey) < a.GetLastChangeId().Sequence))
		{
			try
			{
				await _activityReportDatabase.UpdateReportAsync(timeline, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception e) when (!e.IsCancelledBy(cancellationToken))
			{
				ApplicationLog.WriteError($"Updating the activity report of timeline '{timeline.TimelineKey}' failed: {e}");
			}

			// Signalled even after a logged update failure, so waiters re-check instead of
			// sleeping to their deadline.
			Interlocked.Exchange(ref _updated, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
		}

		var publishKeys = timelines.Select(a => a.PublishKey).ToHashSet();
		foreach (var report in reports.Where(a => !publishKeys.Contains(a.PublishKey)))
		{
			await _activityReportDatabase.DeleteReportAsync(report, cancellationToken).ConfigureAwait(false);
			ApplicationLog.WriteInfo($"Activity report {report.ReportId} of a deleted timeline deleted.");
		}
	}
}
