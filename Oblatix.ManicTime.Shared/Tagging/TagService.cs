/*
 * Writes tag activities into a timeline as legacy changes and keeps the activity report in step.
 * Each save first waits until the report has caught up with the timeline, then builds changes
 * whose sequence numbers continue from the timeline's last change. It appends them, waits for the
 * report again and reads the affected activities back. SaveTagActivityAsync finds or creates the
 * group list for a tag combination and writes one activity per interval. SaveAsync groups many
 * inputs and in Replace mode first trims existing activities with CutOutAsync, while
 * DeleteTagActivityAsync appends a single delete.
 */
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

public sealed record SaveTagActivityResult(Timeline UpdatedTimeline, ActivityReaderResult ActivitiesAfterUpdate, Change[] AddedChanges);

public class TagService
{
	/// <summary>
	/// How long a caller waits for the report to reach the timeline's last change before going on
	/// without it.
	/// </summary>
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

	public async Task<SaveTagActivityResult> SaveTagActivityAsync(Timeline timeline, Report report, ActivityReaderResult activities, int? activityId, string name,
		string notes, ActivityTimeInterval[] timeIntervals, string createdBy, CancellationToken cancellationToken)
	{
		if (!TagUtil.IsValidTagCombinationStrict(name))
		{
			throw new ValidationException("Invalid tag.");
		}

		// An empty interval list or any null interval is rejected before any change is built.
		if (timeIntervals.Length == 0 || timeIntervals.Any(a => a == null))
		{
			throw new ValidationException("Invalid time interval.");
		}

		await CatchUpAsync(timeline, report, cancellationToken).ConfigureAwait(false);
		var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(name);
		var key = TagUtil.GetDisplayKey(tags);
		var changes = new List<Change>();
		// Numbers each change right after the timeline's last change and those already queued:
		// with last sequence 40 the first Add gets 41, the next 42; the returned sequence is how
		// later changes refer to the entity it creates.
		int Add(ChangeType type, int entityTypeId, int? previous, JObject values)
		{
			if (createdBy != null)
			{
				values["createdBy"] = createdBy;
			}

			changes.Add(new Change((timeline.GetLastChangeId()?.Sequence ?? 0) + changes.Count + 1, type, entityTypeId, previous, values));
			return changes[^1].Sequence;
		}

		// An existing group list for the display key is reused through its current change
		// sequence; otherwise missing groups and a new group list are created.
		var groupList = (await _reportDatabase.GetGroupListsAsync(timeline.PublishKey, new[] { key }, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
		var groupListId = groupList?.CurrentChangeSequence;
		if (groupList == null)
		{
			// Group keys match case-insensitively, and when several groups share a key the first
			// one wins.
			var groups = (await _reportDatabase.GetGroupsByKeysAsync(timeline.PublishKey, tags, cancellationToken).ConfigureAwait(false))
				.GroupBy(a => a.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(a => a.Key, a => a.First(), StringComparer.OrdinalIgnoreCase);
			// Existing groups are referenced by their current change sequence and new ones by the
			// sequence of their Create change, in tag order.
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
			// Only the first interval updates the given activity; with activity 5 and three
			// intervals the changes are one Update of 5 and two Creates.
			var activity = activityIds.Count == 0 && activityId != null ? activities.Activities[activityId.Value] : null;
			var sequence = Add(activity == null ? ChangeType.Create : ChangeType.Update, EntityTypes.Activity, activity?.CurrentChangeSequence, values);
			// New activities are identified by their Create sequence, which is how they are read
			// back after the append.
			activityIds.Add(activity?.ActivityId ?? sequence);
		}

		// All changes go in one append, which also waits for the report before the read below.
		timeline = await AppendAsync(timeline, changes.ToArray(), cancellationToken).ConfigureAwait(false);
		var after = await _activityReader.GetActivitiesAsync(timeline, activityIds.ToArray(), cancellationToken).ConfigureAwait(false);
		return new SaveTagActivityResult(timeline, after, changes.ToArray());
	}

	public async Task<SaveTagActivityResult> SaveAsync(Timeline timeline, TagActivityToSave[] activities, TagMode mode, string createdBy, CancellationToken cancellationToken)
	{
		// Starts from the unchanged timeline, so Add mode with no inputs returns it with no
		// changes.
		var result = new SaveTagActivityResult(timeline, new ActivityReaderResult(), Array.Empty<Change>());
		if (mode == TagMode.Replace)
		{
			result = await CutOutAsync(timeline, activities, createdBy, cancellationToken).ConfigureAwait(false);
		}

		// Inputs sharing activity id, name and notes are saved in one call; each call continues
		// from the timeline the previous one returned, keeping sequences consecutive.
		foreach (var group in activities.GroupBy(a => (a.ActivityId, a.Name, a.Notes)))
		{
			var existing = group.Key.ActivityId == null
				? new ActivityReaderResult()
				: await _activityReader.GetActivitiesAsync(result.UpdatedTimeline, new[] { group.Key.ActivityId.Value }, cancellationToken).ConfigureAwait(false);
			// Passing a null report makes CatchUpAsync ask the report service each time instead of
			// trusting a stale position.
			result = await SaveTagActivityAsync(result.UpdatedTimeline, null, existing, group.Key.ActivityId, group.Key.Name, group.Key.Notes,
				group.Select(a => a.Interval).ToArray(), createdBy, cancellationToken).ConfigureAwait(false);
		}

		return result;
	}

	/// <summary>
	/// Removes the new intervals' time from overlapping existing activities, except activities the
	/// inputs name themselves, which are updated later instead.
	/// </summary>
	private async Task<SaveTagActivityResult> CutOutAsync(Timeline timeline, TagActivityToSave[] activities, string createdBy, CancellationToken cancellationToken)
	{
		await CatchUpAsync(timeline, null, cancellationToken).ConfigureAwait(false);
		var intervals = activities.Where(a => a.Interval != null).Select(a => a.Interval).ToArray();
		var there = new ActivityReaderResult();
		foreach (var interval in intervals)
		{
			var read = await _activityReader.GetActivitiesAsync(timeline, interval.Start.DateTime, interval.End.DateTime, false, cancellationToken).ConfigureAwait(false);
			// Activities and group lists found under several intervals are kept once, keyed by id.
			read.Activities.Values.Where(a => activities.All(b => b.ActivityId != a.ActivityId)).ToList().ForEach(a => there.Activities[a.ActivityId] = a);
			read.GroupLists.Values.ToList().ForEach(a => there.GroupLists[a.GroupListId] = a);
		}

		var changes = new List<Change>();
		// Id order fixes the order in which sequences are handed out.
		foreach (var activity in there.Activities.Values.OrderBy(a => a.ActivityId))
		{
			var parts = new List<(DateTimeOffset Start, DateTimeOffset End)> { (activity.StartTime, activity.EndTime) };
			foreach (var interval in intervals)
			{
				// Each interval splits every remaining piece into the part before it and the part
				// after it, dropping empty parts: 09:00–12:00 cut by 10:00–11:00 leaves
				// 09:00–10:00 and 11:00–12:00, while a non-overlapping interval leaves the piece
				// whole.
				parts = parts.SelectMany(a => new[] { (a.Start, a.End < interval.Start ? a.End : interval.Start), (a.Start > interval.End ? a.Start : interval.End, a.End) })
					.Where(a => a.Item2 > a.Item1).ToList();
			}

			// An activity no interval touched produces no change.
			if (parts.Count == 1 && parts[0] == (activity.StartTime, activity.EndTime))
			{
				continue;
			}

			// Evaluated at each call, so every change takes the next free sequence after those
			// already queued.
			int Next() => (timeline.GetLastChangeId()?.Sequence ?? 0) + changes.Count + 1;
			// Starts from the activity's extra JSON so its other fields survive, then sets the
			// standard ones; a group list is referenced by its current change sequence.
			var values = activity.Other == null ? new JObject() : JObject.Parse(activity.Other);
			values["displayName"] = activity.Name;
			values["groupListId"] = activity.GroupListId == null ? null : there.GroupLists[activity.GroupListId.Value].CurrentChangeSequence;
			values["isBillable"] = activity.IsBillable;
			values["notes"] = activity.Notes;
			if (createdBy != null)
			{
				values["createdBy"] = createdBy;
			}

			// No piece left deletes the activity; otherwise the first piece updates it and each
			// further piece becomes a new activity with the same values, so the example above
			// updates to 09:00–10:00 and creates 11:00–12:00.
			changes.Add(parts.Count == 0
				? new Change(Next(), ChangeType.Delete, EntityTypes.Activity, activity.CurrentChangeSequence, null)
				: new Change(Next(), ChangeType.Update, EntityTypes.Activity, activity.CurrentChangeSequence, With(values, parts[0])));
			parts.Skip(1).ToList().ForEach(a => changes.Add(new Change(Next(), ChangeType.Create, EntityTypes.Activity, null, With(values, a))));
		}

		// Deep-clones so every change carries its own values object.
		static JObject With(JObject values, (DateTimeOffset Start, DateTimeOffset End) part)
		{
			var copy = (JObject)values.DeepClone();
			copy["startTime"] = part.Start;
			copy["endTime"] = part.End;
			return copy;
		}

		// When nothing was cut, the timeline is returned unchanged and nothing is appended.
		return new SaveTagActivityResult(changes.Count == 0 ? timeline : await AppendAsync(timeline, changes.ToArray(), cancellationToken).ConfigureAwait(false),
			new ActivityReaderResult(), changes.ToArray());
	}

	public async Task<SaveTagActivityResult> DeleteTagActivityAsync(Timeline timeline, Report report, int activityId, string createdBy, CancellationToken cancellationToken)
	{
		await CatchUpAsync(timeline, report, cancellationToken).ConfigureAwait(false);
		// An id the report does not know leaves the timeline unchanged with no changes.
		var activity = (await _activityReader.GetActivitiesAsync(timeline, new[] { activityId }, cancellationToken).ConfigureAwait(false)).Activities.GetValueOrDefault(activityId);
		if (activity == null)
		{
			return new SaveTagActivityResult(timeline, new ActivityReaderResult(), Array.Empty<Change>());
		}

		// The delete carries only createdBy, or no values when it is null.
		var changes = new[]
		{
			new Change(timeline.GetLastChangeId().Sequence + 1, ChangeType.Delete, EntityTypes.Activity, activity.CurrentChangeSequence,
				createdBy == null ? null : new JObject { ["createdBy"] = createdBy }),
		};
		timeline = await AppendAsync(timeline, changes, cancellationToken).ConfigureAwait(false);
		return new SaveTagActivityResult(timeline, new ActivityReaderResult(), changes);
	}

	private async Task CatchUpAsync(Timeline timeline, Report report, CancellationToken cancellationToken)
	{
		// Skips the wait when the timeline has no changes or the report already sits at the last
		// sequence; with a null report it waits whenever the timeline has changes. The wait's
		// result is ignored, so after the timeout callers go on with whatever the report holds.
		if (timeline.GetLastChangeId() != null && report?.SubscriptionPosition?.Sequence != timeline.GetLastChangeId().Sequence)
		{
			await _reportService.WaitForReportAsync(SqlActivityReportDatabase.ActivityReportName, timeline.PublishKey, timeline.GetLastChangeId(), ReportTimeout,
				cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task<Timeline> AppendAsync(Timeline timeline, Change[] changes, CancellationToken cancellationToken)
	{
		// Waiting after the append lets later report reads see the changes just written, within
		// ReportTimeout.
		timeline = await _timelineService.AddLegacyTimelineChangesAsync(timeline, changes, null, null, null, null, cancellationToken).ConfigureAwait(false);
		await CatchUpAsync(timeline, null, cancellationToken).ConfigureAwait(false);
		return timeline;
	}
}
