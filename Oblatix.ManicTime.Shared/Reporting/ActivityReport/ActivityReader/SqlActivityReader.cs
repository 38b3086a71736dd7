using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// Reads a timeline's activities, groups and group lists from its report in SQL. A timeline with no
/// report gives an empty result.
/// </summary>
public class SqlActivityReader : IActivityReader
{
	private readonly SqlActivityReportDatabase _database;

	public SqlActivityReader(SqlActivityReportDatabase database)
	{
		_database = database;
	}

	public async Task<ActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime from, DateTime to, bool includeAggregates = false,
		CancellationToken cancellationToken = default)
	{
		var result = new ActivityReaderResult();
		var report = await _database.GetReportAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
		if (report == null)
		{
			return result;
		}

		using var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var activities = await _database.GetActivitiesAsync(connection, report, from, to, cancellationToken).ConfigureAwait(false);
		activities.Each(a => result.Activities[a.ActivityId] = a);
		await AddGroupsAsync(connection, report, activities, result.Groups, result.GroupLists, cancellationToken).ConfigureAwait(false);
		return result;
	}

	public Task<ActivityReaderResult> GetActivitiesAsync(Timeline timeline, int[] activityIds, CancellationToken cancellationToken) =>
		ReadAsync(timeline, (connection, report) => _database.GetActivitiesByIdsAsync(connection, report, activityIds, cancellationToken), cancellationToken);

	public Task<ActivityReaderResult> GetLastCreatedActivitiesAsync(Timeline timeline, int count, CancellationToken cancellationToken) =>
		ReadAsync(timeline, async (connection, report) => (await connection.QueryAsync(DbQuery.Create(_database.Provider.GetLastCreatedActivitiesSql(),
				new DbQueryParameter("ReportId", report.ReportId), new DbQueryParameter("ActivityCount", count)), cancellationToken).ConfigureAwait(false))
			.Select(a => SqlActivityReportDatabase.ReadActivity(a, report.PublishKey)).ToArray(), cancellationToken);

	/// <summary>
	/// Shared path for the id-based reads: resolve the report, run read on one open connection,
	/// then add the groups those activities refer to.
	/// </summary>
	private async Task<ActivityReaderResult> ReadAsync(Timeline timeline, Func<IDatabaseConnection, Report, Task<ActivityReportActivity[]>> read,
		CancellationToken cancellationToken)
	{
		var result = new ActivityReaderResult();
		var report = await _database.GetReportAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
		if (report == null)
		{
			return result;
		}

		using var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var activities = await read(connection, report).ConfigureAwait(false);
		activities.Each(a => result.Activities[a.ActivityId] = a);
		await AddGroupsAsync(connection, report, activities, result.Groups, result.GroupLists, cancellationToken).ConfigureAwait(false);
		return result;
	}

	public async Task<ActivityUpdateResult> GetUpdatesAsync(Timeline timeline, Report report, DateTime from, DateTime to, bool includeAggregates, RandomSequence updatedAfter,
		CancellationToken cancellationToken)
	{
		var result = new ActivityUpdateResult();
		var batches = (await _database.TimelineService.GetChangesAsync(timeline, updatedAfter.Sequence, report.SubscriptionPosition.Sequence, cancellationToken).ConfigureAwait(false))
			.ToList();
		// Only changes after updatedAfter and up to the report's subscription position count.
		var changes = batches.SelectMany(a => a).Where(a => a.Sequence > updatedAfter.Sequence && a.Sequence <= report.SubscriptionPosition.Sequence).ToArray();

		// The entity of each change (the sequence of the change that created it), and the last change of each entity.
		var ids = new Dictionary<int, int>();
		// An entity is identified by the sequence of its Create change. Other changes are followed
		// back through PreviousSequence, stopping early at a change whose entity is already known.
		async Task<int> GetIdAsync(Change change)
		{
			while (change.Type != ChangeType.Create)
			{
				if (ids.TryGetValue(change.PreviousSequence.Value, out var known))
				{
					return known;
				}

				// The previous change can lie before this range, so it may have to be fetched.
				change = await GetChangeAsync(timeline, batches, change.PreviousSequence.Value, cancellationToken).ConfigureAwait(false);
			}

			return change.Sequence;
		}

		var last = new Dictionary<(int, int), Change>();
		foreach (var change in changes)
		{
			var id = ids[change.Sequence] = await GetIdAsync(change).ConfigureAwait(false);
			// Keyed by entity type and id so the last change wins: an entity created and then
			// deleted in the range shows only as deleted.
			last[(change.EntityTypeId, id)] = change;
		}

		int[] Changed(int entityTypeId) => last.Where(a => a.Key.Item1 == entityTypeId && a.Value.Type != ChangeType.Delete).Select(a => a.Key.Item2).ToArray();
		foreach (var (entityTypeId, deleted) in new[]
		         {
			         (EntityTypes.Activity, result.DeletedActivityIds), (EntityTypes.Group, result.DeletedGroupIds),
			         (EntityTypes.GroupList, result.DeletedGroupListIds), (EntityTypes.Folder, result.DeletedFolderIds),
		         })
		{
			deleted.UnionWith(last.Where(a => a.Key.Item1 == entityTypeId && a.Value.Type == ChangeType.Delete).Select(a => a.Key.Item2));
		}

		foreach (var folderId in Changed(EntityTypes.Folder))
		{
			// Folder values come from the change itself; other entity types are read back from the
			// report tables.
			result.CreatedOrUpdatedFolders[folderId] = new ReportFolder
				{ FolderId = folderId, Values = last[(EntityTypes.Folder, folderId)].Values?.ToString(Formatting.None) };
		}

		using var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var activities = await _database.GetActivitiesByIdsAsync(connection, report, Changed(EntityTypes.Activity), cancellationToken).ConfigureAwait(false);
		activities.Each(a => result.CreatedOrUpdatedActivities[a.ActivityId] = a);
		(await _database.GetGroupsAsync(connection, report.ReportId, Changed(EntityTypes.Group), cancellationToken).ConfigureAwait(false))
			.Each(a => result.CreatedOrUpdatedGroups[a.GroupId] = a);
		(await _database.GetGroupListsAsync(connection, report.ReportId, Changed(EntityTypes.GroupList), cancellationToken).ConfigureAwait(false))
			.Each(a => result.CreatedOrUpdatedGroupLists[a.GroupListId] = a);
		// Groups and group lists referenced by changed activities are added too, unless already
		// loaded above.
		await AddGroupsAsync(connection, report, activities, result.CreatedOrUpdatedGroups, result.CreatedOrUpdatedGroupLists, cancellationToken).ConfigureAwait(false);

		// Under the V1 update protocol, changed folders also get their source ids.
		if (timeline.UpdateProtocol == TimelineUpdateProtocol.V1 && result.CreatedOrUpdatedFolders.Count > 0)
		{
			var sourceIds = await _database.TimelineService.GetEntitySourceIdsAsync(timeline.TimelineKey, EntityTypes.Folder, result.CreatedOrUpdatedFolders.Keys.ToArray(),
				cancellationToken).ConfigureAwait(false);
			sourceIds.Each(a => result.CreatedOrUpdatedFolders[a.Key].SourceId = a.Value);
		}

		return result;
	}

	private async Task<Change> GetChangeAsync(Timeline timeline, List<Change[]> batches, int sequence, CancellationToken cancellationToken)
	{
		// Batches fetched earlier, including ones added below, are searched first so a range is
		// not queried twice.
		var batch = batches.FirstOrDefault(a => a[0].Sequence <= sequence && a[^1].Sequence >= sequence);
		// The batch that holds it ends at or after it: look in ever longer ranges.
		for (var length = 64L; batch == null; length *= 2)
		{
			// Lengths run 64, 128, … up to 2^30, so at most 25 queries before giving up.
			if (length > 1 << 30)
			{
				throw new InvalidOperationException($"Change {sequence} of timeline '{timeline.TimelineKey}' is not stored.");
			}

			// The end is clamped to int.MaxValue so sequence + length cannot overflow the int
			// range.
			batch = (await _database.TimelineService.GetChangesAsync(timeline, sequence - 1, (int)Math.Min(int.MaxValue, (long)sequence + length), cancellationToken)
				.ConfigureAwait(false)).FirstOrDefault();
			if (batch != null)
			{
				batches.Add(batch);
			}
		}

		return batch.Single(a => a.Sequence == sequence);
	}

	private async Task AddGroupsAsync(IDatabaseConnection connection, Report report, IEnumerable<ActivityReportActivity> activities, Dictionary<int, ReportGroup> groups,
		Dictionary<int, ReportGroupList> groupLists, CancellationToken cancellationToken)
	{
		// Materialized once, since it is enumerated twice below.
		activities = activities.ToArray();
		var groupListIds = activities.Where(a => a.GroupListId != null).Select(a => a.GroupListId.Value).Where(a => !groupLists.ContainsKey(a));
		(await _database.GetGroupListsAsync(connection, report.ReportId, groupListIds, cancellationToken).ConfigureAwait(false)).Each(a => groupLists[a.GroupListId] = a);
		var groupIds = activities.Where(a => a.GroupId != null).Select(a => a.GroupId.Value).Concat(groupLists.Values.SelectMany(a => a.GroupIds)).Where(a => !groups.ContainsKey(a));
		(await _database.GetGroupsAsync(connection, report.ReportId, groupIds, cancellationToken).ConfigureAwait(false)).Each(a => groups[a.GroupId] = a);
	}
}
