using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>The timeline after the changes, the saved activities as its report holds them, and the changes (none: nothing to do).</summary>
public sealed record SaveTagActivityResult(Timeline UpdatedTimeline, ActivityReaderResult ActivitiesAfterUpdate, Change[] AddedChanges);

/// <summary>
/// Writes tag activities to a tag timeline (the caller holds its lock): a tag combination is a group list of groups (its single
/// tags), reused by key; changes are valued as v2 uploads are and appended to the change log; the report follows them.
/// </summary>
public class TagService
{
	private static readonly TimeSpan ReportTimeout = TimeSpan.FromSeconds(10);
	private readonly ITimelineService _timelineService;
	private readonly SqlActivityReportDatabase _reportDatabase;
	private readonly IActivityReader _activityReader;
	private readonly ReportService _reportService;

	public TagService(ITimelineService timelineService, SqlActivityReportDatabase reportDatabase, IActivityReader activityReader, ReportService reportService)
	{
		_timelineService = timelineService;
		_reportDatabase = reportDatabase;
		_activityReader = activityReader;
		_reportService = reportService;
	}

	/// <summary>
	/// Creates an activity of the tag combination for each time interval; with <paramref name="activityId"/> (one of
	/// <paramref name="activities"/>) the first interval updates that activity instead.
	/// </summary>
	public async Task<SaveTagActivityResult> SaveTagActivityAsync(Timeline timeline, Report report, ActivityReaderResult activities, int? activityId, string name,
		string notes, ActivityTimeInterval[] timeIntervals, string createdBy, CancellationToken cancellationToken)
	{
		if (!TagUtil.IsValidTagCombinationStrict(name))
		{
			throw new ValidationException("Invalid tag.");
		}

		if (timeIntervals.Length == 0 || timeIntervals.Any(a => a == null))
		{
			throw new ValidationException("Invalid time interval.");
		}

		await CatchUpAsync(timeline, report, cancellationToken).ConfigureAwait(false);
		var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(name);
		var key = TagUtil.GetDisplayKey(tags);
		var changes = new List<Change>();
		int Add(ChangeType type, int entityTypeId, int? previous, JObject values)
		{
			if (createdBy != null)
			{
				values["createdBy"] = createdBy;
			}

			changes.Add(new Change((timeline.GetLastChangeId()?.Sequence ?? 0) + changes.Count + 1, type, entityTypeId, previous, values));
			return changes[^1].Sequence;
		}

		var groupList = (await _reportDatabase.GetGroupListsAsync(timeline.PublishKey, new[] { key }, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
		var groupListId = groupList?.CurrentChangeSequence;
		if (groupList == null)
		{
			var groups = (await _reportDatabase.GetGroupsByKeysAsync(timeline.PublishKey, tags, cancellationToken).ConfigureAwait(false))
				.GroupBy(a => a.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(a => a.Key, a => a.First(), StringComparer.OrdinalIgnoreCase);
			var groupIds = tags.Select(tag => groups.TryGetValue(tag, out var group)
				? group.CurrentChangeSequence
				: Add(ChangeType.Create, EntityTypes.Group, null, new JObject { ["displayName"] = tag, ["key"] = tag, ["color"] = ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(tag)) })).ToArray();
			groupListId = Add(ChangeType.Create, EntityTypes.GroupList, null,
				new JObject { ["displayName"] = key, ["key"] = key, ["isBillable"] = TagLabels.IsBillable(key), ["groupIds"] = new JArray(groupIds) });
		}

		var activityIds = new List<int>();
		foreach (var interval in timeIntervals)
		{
			var values = new JObject
			{
				["displayName"] = key, ["groupListId"] = groupListId, ["startTime"] = interval.Start, ["endTime"] = interval.End, ["notes"] = notes,
				["isBillable"] = TagLabels.IsBillable(key),
			};
			var activity = activityIds.Count == 0 && activityId != null ? activities.Activities[activityId.Value] : null;
			var sequence = Add(activity == null ? ChangeType.Create : ChangeType.Update, EntityTypes.Activity, activity?.CurrentChangeSequence, values);
			activityIds.Add(activity?.ActivityId ?? sequence);
		}

		timeline = await AppendAsync(timeline, changes.ToArray(), cancellationToken).ConfigureAwait(false);
		var after = await _activityReader.GetActivitiesAsync(timeline, activityIds.ToArray(), cancellationToken).ConfigureAwait(false);
		return new SaveTagActivityResult(timeline, after, changes.ToArray());
	}

	/// <summary>Deletes the activity; no changes when the report has no such activity.</summary>
	public async Task<SaveTagActivityResult> DeleteTagActivityAsync(Timeline timeline, Report report, int activityId, string createdBy, CancellationToken cancellationToken)
	{
		await CatchUpAsync(timeline, report, cancellationToken).ConfigureAwait(false);
		var activity = (await _activityReader.GetActivitiesAsync(timeline, new[] { activityId }, cancellationToken).ConfigureAwait(false)).Activities.GetValueOrDefault(activityId);
		if (activity == null)
		{
			return new SaveTagActivityResult(timeline, new ActivityReaderResult(), Array.Empty<Change>());
		}

		var changes = new[]
		{
			new Change(timeline.GetLastChangeId().Sequence + 1, ChangeType.Delete, EntityTypes.Activity, activity.CurrentChangeSequence,
				createdBy == null ? null : new JObject { ["createdBy"] = createdBy }),
		};
		timeline = await AppendAsync(timeline, changes, cancellationToken).ConfigureAwait(false);
		return new SaveTagActivityResult(timeline, new ActivityReaderResult(), changes);
	}

	/// <summary>The report must hold the timeline's changes: the entities are named by their latest changes.</summary>
	private async Task CatchUpAsync(Timeline timeline, Report report, CancellationToken cancellationToken)
	{
		if (timeline.GetLastChangeId() != null && report?.SubscriptionPosition?.Sequence != timeline.GetLastChangeId().Sequence)
		{
			await _reportService.WaitForReportAsync(SqlActivityReportDatabase.ActivityReportName, timeline.PublishKey, timeline.GetLastChangeId(), ReportTimeout,
				cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task<Timeline> AppendAsync(Timeline timeline, Change[] changes, CancellationToken cancellationToken)
	{
		timeline = await _timelineService.AddLegacyTimelineChangesAsync(timeline, changes, null, null, null, null, cancellationToken).ConfigureAwait(false);
		await CatchUpAsync(timeline, null, cancellationToken).ConfigureAwait(false);
		return timeline;
	}
}
