/*
 * Deletes activities by appending delete changes to a timeline's change log. It waits for the
 * activity report to reach the timeline's last change before reading the activities, and waits
 * again after appending. Each wait is bounded by a ten-second timeout.
 */
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.TimelineEntities;

public class ActivityService
{
	private static readonly TimeSpan ReportTimeout = TimeSpan.FromSeconds(10);
	private readonly ITimelineService _timelineService;
	private readonly IActivityReader _activityReader;
	private readonly ReportService _reportService;

	public ActivityService(ITimelineService timelineService, IActivityReader activityReader, ReportService reportService)
	{
		_timelineService = timelineService;
		_activityReader = activityReader;
		_reportService = reportService;
	}

	public async Task<(Timeline, Change[])> DeleteActivitiesAsync(Timeline timeline, int[] activityIds, CancellationToken cancellationToken)
	{
		await WaitForReportAsync(timeline, cancellationToken).ConfigureAwait(false);
		var activities = (await _activityReader.GetActivitiesAsync(timeline, activityIds, cancellationToken).ConfigureAwait(false)).Activities.Values;
		var lastSequence = timeline.GetLastChangeId()?.Sequence ?? 0;
		// Sequences continue from the timeline's last change. If the last change is 7 and there
		// are three activities, the changes get 8, 9 and 10 in activity id order. Each change uses
		// the activity's current change sequence as its previous sequence.
		var changes = activities.OrderBy(a => a.ActivityId)
			.Select((a, i) => new Change(lastSequence + i + 1, ChangeType.Delete, EntityTypes.Activity, a.CurrentChangeSequence, null)).ToArray();
		// When there is nothing to delete, the timeline is returned without writing or waiting
		// again.
		if (changes.Length == 0)
		{
			return (timeline, changes);
		}

		timeline = await _timelineService.AddLegacyTimelineChangesAsync(timeline, changes, null, null, null, null, cancellationToken).ConfigureAwait(false);
		await WaitForReportAsync(timeline, cancellationToken).ConfigureAwait(false);
		return (timeline, changes);
	}

	private async Task WaitForReportAsync(Timeline timeline, CancellationToken cancellationToken)
	{
		// A timeline with no changes has nothing for the report to wait on.
		if (timeline.GetLastChangeId() != null)
		{
			await _reportService.WaitForReportAsync(SqlActivityReportDatabase.ActivityReportName, timeline.PublishKey, timeline.GetLastChangeId(), ReportTimeout,
				cancellationToken).ConfigureAwait(false);
		}
	}
}
