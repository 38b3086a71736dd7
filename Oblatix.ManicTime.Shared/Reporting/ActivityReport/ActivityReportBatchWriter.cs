/*
 * Applies one batch of timeline changes to a stored activity report within a single database
 * transaction. WriteAsync loads the stored activities, groups and group lists that the changes
 * follow or name, replays every change in order onto in-memory copies, then writes the
 * differences: groups and group lists with their shared common ids, activities and their hour
 * rows, per-hour totals for the touched hours, the first and last activity summary, and finally
 * the report's position. Maps from entity type and change sequence to entity id tie each change to
 * the entity it updates and turn sequence references into ids.
 */
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// One instance serves one batch: its maps fill during WriteAsync and are never cleared.
/// </summary>
internal class ActivityReportBatchWriter
{
	/// <summary>
	/// These names are the values mapped to dedicated fields in CreateActivity, CreateGroup and
	/// CreateGroupList; each array is passed to GetOther together with the values.
	/// </summary>
	private static readonly string[] ActivityColumns = { "displayName", "groupId", "groupListId", "isActive", "isBillable", "startTime", "endTime", "notes" };
	private static readonly string[] GroupColumns = { "displayName", "key", "color", "groupType", "isBillable" };
	private static readonly string[] GroupListColumns = { "displayName", "key", "color", "isBillable", "groupIds" };
	/// <summary>
	/// Every group-time query and write passes this rule.
	/// </summary>
	private static readonly ActivityReportTimeTableRule Day = new(ActivityReportTimeGrouping.Day);

	private readonly SqlActivityReportDatabase _database;
	private readonly IDatabaseTransaction _transaction;
	private readonly Timeline _timeline;
	private readonly int _reportId;
	/// <summary>
	/// The report moves to this position once the batch is written, and its random value is stamped
	/// on each activity rebuilt here.
	/// </summary>
	private readonly RandomSequence _position;
	/// <summary>
	/// When true, group times are totalled by common group-list id under the Tag type instead of by
	/// group type.
	/// </summary>
	private readonly bool _isGroupList;

	// The entity of each current change sequence; the entities as stored before the batch and as the batch leaves them (null: deleted).
	private readonly Dictionary<(int, int), int> _ids = new();
	/// <summary>
	/// Loading puts the same object into both maps of a pair, so a later ReferenceEquals check
	/// tells an untouched entity from one the batch rebuilt or deleted.
	/// </summary>
	private readonly Dictionary<int, ActivityReportActivity> _oldActivities = new(), _activities = new();
	private readonly Dictionary<int, ReportGroup> _oldGroups = new(), _groups = new();
	private readonly Dictionary<int, ReportGroupList> _oldGroupLists = new(), _groupLists = new();
	/// <summary>
	/// Only groups and group lists record which ids changed, deletions included; activities are
	/// found by comparing the two maps.
	/// </summary>
	private readonly HashSet<int> _changedGroups = new(), _changedGroupLists = new();
	/// <summary>
	/// Hours whose group totals must be recomputed, filled by the activity and common-id writes and
	/// read by WriteGroupTimesAsync.
	/// </summary>
	private readonly HashSet<DateTime> _hours = new();

	public ActivityReportBatchWriter(SqlActivityReportDatabase database, IDatabaseTransaction transaction, Timeline timeline, int reportId, RandomSequence position)
	{
		_database = database;
		_transaction = transaction;
		_timeline = timeline;
		_reportId = reportId;
		_position = position;
		_isGroupList = ReportGroupTypeMap.IsGroupListSchema(timeline.Schema);
	}

	private Sql.ISqlActivityReportDatabaseProvider Provider => _database.Provider;

	/// <summary>
	/// Order matters: source ids are written columns, so they come first; activities read the
	/// CommonId that the group and group-list writes assign; group times need the hours those
	/// writes collect.
	/// </summary>
	public async Task WriteAsync(Change[] changes, CancellationToken cancellationToken)
	{
		await LoadAsync(changes, cancellationToken).ConfigureAwait(false);
		foreach (var change in changes)
		{
			Apply(change);
		}

		await SetSourceIdsAsync(cancellationToken).ConfigureAwait(false);
		await WriteGroupsAsync(cancellationToken).ConfigureAwait(false);
		await WriteGroupListsAsync(cancellationToken).ConfigureAwait(false);
		await WriteActivitiesAsync(cancellationToken).ConfigureAwait(false);
		await WriteGroupTimesAsync(cancellationToken).ConfigureAwait(false);
		await WriteSummaryAsync(cancellationToken).ConfigureAwait(false);
		// The report's position moves to the batch position only after all its rows are written.
		await _transaction.ExecuteAsync(DbQuery.Create(Provider.UpdateReportPositionSql(), P("ReportId", _reportId),
			P("PositionSequence", _position.Sequence), P("PositionRandomValue", _position.RandomValue)), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Reads only stored entities the batch needs: those a change updates or deletes, and groups or
	/// group lists named by sequence in change values.
	/// </summary>
	private async Task LoadAsync(Change[] changes, CancellationToken cancellationToken)
	{
		// Sequences of the stored versions that updates and deletes of this type follow; creates
		// have none.
		IEnumerable<int> Previous(int entityTypeId) => changes.Where(a => a.EntityTypeId == entityTypeId && a.PreviousSequence != null).Select(a => a.PreviousSequence.Value);
		// Takes integer tokens from the named fields of all changes, single or in arrays, e.g.
		// groupId 12 and groupIds [12, 14] give 12, 12, 14; other token types are dropped.
		IEnumerable<int> Named(params string[] names) => changes.Where(a => a.Values != null)
			.SelectMany(a => names.Select(n => a.Values.GetValue(n, StringComparison.OrdinalIgnoreCase)).Where(v => v != null))
			.SelectMany(a => a as JArray ?? new JArray(a)).Where(a => a.Type == JTokenType.Integer).Select(a => (int)a);

		foreach (var a in await _database.QueryByValuesAsync(_transaction, _reportId, Previous(EntityTypes.Activity), Provider.GetActivitiesByChangeSequencesSql,
			     a => SqlActivityReportDatabase.ReadActivity(a, _timeline.PublishKey), cancellationToken).ConfigureAwait(false))
		{
			// A later change whose PreviousSequence equals the stored current sequence resolves to
			// this activity.
			_ids[(EntityTypes.Activity, a.CurrentChangeSequence)] = a.ActivityId;
			_oldActivities[a.ActivityId] = _activities[a.ActivityId] = a;
		}

		// Loading referenced groups too lets activities and group lists that point at groups
		// untouched by this batch resolve those references.
		foreach (var a in await _database.QueryByValuesAsync(_transaction, _reportId, Previous(EntityTypes.Group).Concat(Named("groupId", "groupIds")),
			     a => Provider.GetGroupsSql(true, a), SqlActivityReportDatabase.ReadGroup, cancellationToken).ConfigureAwait(false))
		{
			_ids[(EntityTypes.Group, a.CurrentChangeSequence)] = a.GroupId;
			_oldGroups[a.GroupId] = _groups[a.GroupId] = a;
		}

		foreach (var a in await _database.QueryByValuesAsync(_transaction, _reportId, Previous(EntityTypes.GroupList).Concat(Named("groupListId")),
			     a => Provider.GetGroupListsSql(true, a), SqlActivityReportDatabase.ReadGroupList, cancellationToken).ConfigureAwait(false))
		{
			_ids[(EntityTypes.GroupList, a.CurrentChangeSequence)] = a.GroupListId;
			_oldGroupLists[a.GroupListId] = _groupLists[a.GroupListId] = a;
		}
	}

	/// <summary>
	/// Changes must come in sequence order: each one resolves its entity through the mapping left
	/// by the change it follows.
	/// </summary>
	private void Apply(Change change)
	{
		// Folder changes leave the report untouched.
		if (change.EntityTypeId == EntityTypes.Folder)
		{
			return;
		}

		int id;
		if (change.Type == ChangeType.Create)
		{
			// A created entity's id is the sequence of its creating change.
			id = change.Sequence;
		}
		else if (!_ids.TryGetValue((change.EntityTypeId, change.PreviousSequence ?? 0), out id))
		{
			// A change following an unknown sequence, or none (looked up as 0), is logged and
			// skipped while the rest of the batch goes on.
			ApplicationLog.WriteWarning($"Activity report of '{_timeline.TimelineKey}': change {change.Sequence} names an unknown entity ({change.PreviousSequence}).");
			return;
		}

		// Records the new sequence so a later change or a reference to it finds the same id, e.g.
		// create 10, update 12 after 10, then an activity with groupId 12 gets group 10.
		_ids[(change.EntityTypeId, change.Sequence)] = id;
		// A change without values still yields an entity, with every field at its default.
		var values = change.Values ?? new JObject();
		switch (change.EntityTypeId)
		{
			case EntityTypes.Activity:
				// An update rebuilds the activity from its own values alone, so a field missing
				// from them becomes null or default rather than keeping the old value.
				_activities[id] = change.Type == ChangeType.Delete ? null : CreateActivity(id, change.Sequence, values);
				break;
			case EntityTypes.Group:
				// Deletions are marked too, so WriteEntitiesAsync removes the row.
				_changedGroups.Add(id);
				_groups[id] = change.Type == ChangeType.Delete ? null : CreateGroup(id, change.Sequence, values);
				break;
			case EntityTypes.GroupList:
				_changedGroupLists.Add(id);
				_groupLists[id] = change.Type == ChangeType.Delete ? null : CreateGroupList(id, change.Sequence, values);
				break;
		}
	}

	/// <summary>
	/// Group references become ids through Reference; the source id carries over from the stored
	/// activity, and new ones get it in SetSourceIdsAsync.
	/// </summary>
	private ActivityReportActivity CreateActivity(int id, int sequence, JObject values) => new()
	{
		ReportId = _reportId,
		ActivityId = id,
		Name = Get<string>(values, "displayName"),
		GroupId = Reference(EntityTypes.Group, values, "groupId"),
		GroupListId = Reference(EntityTypes.GroupList, values, "groupListId"),
		IsActive = Get<bool?>(values, "isActive"),
		IsBillable = Get<bool?>(values, "isBillable"),
		StartTime = Get<DateTimeOffset>(values, "startTime"),
		EndTime = Get<DateTimeOffset>(values, "endTime"),
		Notes = Get<string>(values, "notes"),
		SourceId = _oldActivities.GetValueOrDefault(id)?.SourceId,
		CurrentChangeSequence = sequence,
		CurrentChangeRandomValue = _position.RandomValue,
		Other = SqlActivityReportDatabase.GetOther(values, ActivityColumns),
	};

	/// <summary>
	/// The key falls back to the display name, then to an empty string, and its hash later selects
	/// the common group.
	/// </summary>
	private ReportGroup CreateGroup(int id, int sequence, JObject values)
	{
		var key = Get<string>(values, "key") ?? Get<string>(values, "displayName") ?? "";
		var groupType = Get<string>(values, "groupType");
		return new ReportGroup
		{
			GroupId = id,
			ReportGroupType = (byte)ReportGroupTypeMap.GetReportGroupType(_timeline.Schema, groupType),
			KeyHash = ReportHelper.CreateKeyHash(key),
			GroupType = groupType,
			Key = key,
			Name = Get<string>(values, "displayName"),
			Color = Get<string>(values, "color"),
			IsBillable = Get<bool?>(values, "isBillable"),
			CurrentChangeSequence = sequence,
			SourceId = _oldGroups.GetValueOrDefault(id)?.SourceId,
			Other = SqlActivityReportDatabase.GetOther(values, GroupColumns),
		};
	}

	/// <summary>
	/// Members are group sequences mapped through the current ids; unresolved ones are dropped,
	/// e.g. [12, 99] with only 12 known to be group 10 gives [10]. The type is always Tag.
	/// </summary>
	private ReportGroupList CreateGroupList(int id, int sequence, JObject values)
	{
		var key = Get<string>(values, "key") ?? Get<string>(values, "displayName") ?? "";
		var groupIds = values.GetValue("groupIds", StringComparison.OrdinalIgnoreCase) as JArray ?? new JArray();
		return new ReportGroupList
		{
			GroupListId = id,
			ReportGroupType = (byte)ReportGroupType.Tag,
			KeyHash = ReportHelper.CreateKeyHash(key),
			Key = key,
			Name = Get<string>(values, "displayName"),
			Color = Get<string>(values, "color"),
			IsBillable = Get<bool?>(values, "isBillable"),
			GroupIds = groupIds.Select(a => _ids.TryGetValue((EntityTypes.Group, (int)a), out var groupId) ? groupId : (int?)null).OfType<int>().ToArray(),
			CurrentChangeSequence = sequence,
			SourceId = _oldGroupLists.GetValueOrDefault(id)?.SourceId,
			Other = SqlActivityReportDatabase.GetOther(values, GroupListColumns),
		};
	}

	/// <summary>
	/// A missing value or a sequence with no known entity gives null.
	/// </summary>
	private int? Reference(int entityTypeId, JObject values, string name)
	{
		var sequence = Get<int?>(values, name);
		return sequence != null && _ids.TryGetValue((entityTypeId, sequence.Value), out var id) ? id : null;
	}

	/// <summary>
	/// Looks the name up case-insensitively; a missing or JSON null value gives default(T), e.g.
	/// null for string and bool?, the minimum value for DateTimeOffset.
	/// </summary>
	private static T Get<T>(JObject values, string name)
	{
		var value = values.GetValue(name, StringComparison.OrdinalIgnoreCase);
		return value == null || value.Type == JTokenType.Null ? default : value.ToObject<T>();
	}

	/// <summary>
	/// Only the V1 update protocol takes source ids from the timeline service; otherwise entities
	/// keep what CreateActivity and the others copied.
	/// </summary>
	private async Task SetSourceIdsAsync(CancellationToken cancellationToken)
	{
		if (_timeline.UpdateProtocol != TimelineUpdateProtocol.V1)
		{
			return;
		}

		async Task SetAsync<T>(int entityTypeId, Dictionary<int, T> entities, Dictionary<int, T> old, Action<T, string> set) where T : class
		{
			// Only entities new to the report that still exist after the batch are asked for; one
			// created and deleted in the same batch is skipped.
			var ids = entities.Where(a => a.Value != null && !old.ContainsKey(a.Key)).Select(a => a.Key).ToArray();
			if (ids.Length > 0)
			{
				var sourceIds = await _database.TimelineService.GetEntitySourceIdsAsync(_timeline.TimelineKey, entityTypeId, ids, cancellationToken).ConfigureAwait(false);
				sourceIds.Each(a => set(entities[a.Key], a.Value));
			}
		}

		await SetAsync(EntityTypes.Activity, _activities, _oldActivities, (a, id) => a.SourceId = id).ConfigureAwait(false);
		await SetAsync(EntityTypes.Group, _groups, _oldGroups, (a, id) => a.SourceId = id).ConfigureAwait(false);
		await SetAsync(EntityTypes.GroupList, _groupLists, _oldGroupLists, (a, id) => a.SourceId = id).ConfigureAwait(false);
	}

	/// <summary>
	/// Gives each changed, surviving group its common id, writes group rows, then moves activities
	/// of groups whose common id changed.
	/// </summary>
	private async Task WriteGroupsAsync(CancellationToken cancellationToken)
	{
		var groups = _changedGroups.Select(a => _groups[a]).Where(a => a != null).ToArray();
		// A common id is found or created per group type and key hash; createRow builds the common
		// row from the first group with that pair.
		var commonIds = await GetCommonIdsAsync(groups.Select(a => (a.ReportGroupType, a.KeyHash)).ToArray(), Provider.CommonGroupTable, Provider.GetCommonGroupIdsSql,
			(type, hash) => groups.First(a => a.ReportGroupType == type && a.KeyHash == hash) is var a
				? new DbRow(a.ReportGroupType, a.KeyHash, a.GroupType, a.Key, a.Name, a.Color, a.Icon16, a.Icon32, a.IsBillable, a.Key.ToUpperInvariant())
				: null, cancellationToken).ConfigureAwait(false);
		// Every surviving group has a common id now, since GetCommonIdsAsync inserts missing pairs
		// and reads them back.
		groups.Each(a => a.CommonId = commonIds[(a.ReportGroupType, a.KeyHash)]);

		// The order must match the table's columns, as WriteEntitiesAsync pairs values with
		// columns by position.
		object[] Values(ReportGroup a) => new object[]
			{ _reportId, a.GroupId, a.CommonId, a.ReportGroupType, a.KeyHash, a.GroupType, a.Key, a.Name, a.Color, a.Icon16, a.Icon32, a.IsBillable, a.CurrentChangeSequence, a.SourceId, a.Other };
		await WriteEntitiesAsync(_changedGroups, _groups, _oldGroups, Provider.GroupTable, Values, Provider.UpdateGroupSql(), Provider.DeleteGroupSql(), cancellationToken)
			.ConfigureAwait(false);

		// Activities of a group whose key changed count for another common group.
		foreach (var group in groups.Where(a => _oldGroups.TryGetValue(a.GroupId, out var old) && old.CommonId != a.CommonId))
		{
			// Their hours join _hours so group totals move from the old common group to the new
			// one.
			await _transaction.ExecuteAsync(DbQuery.Create(Provider.UpdateActivityCommonGroupIdsSql(), P("ReportId", _reportId), P("GroupId", group.GroupId),
				P("CommonGroupId", group.CommonId)), cancellationToken).ConfigureAwait(false);
			await AddHoursOfActivitiesAsync(Provider.GetActivitiesByGroupIdsSql(new[] { "GroupId" }), P("GroupId", group.GroupId), cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task WriteGroupListsAsync(CancellationToken cancellationToken)
	{
		// Same steps as WriteGroupsAsync, with common group lists; member ids are stored as
		// comma-separated text.
		var groupLists = _changedGroupLists.Select(a => _groupLists[a]).Where(a => a != null).ToArray();
		var commonIds = await GetCommonIdsAsync(groupLists.Select(a => (a.ReportGroupType, a.KeyHash)).ToArray(), Provider.CommonGroupListTable, Provider.GetCommonGroupListIdsSql,
			(type, hash) => groupLists.First(a => a.ReportGroupType == type && a.KeyHash == hash) is var a
				? new DbRow(a.ReportGroupType, a.KeyHash, a.Key, a.Name, a.Color, a.IsBillable, a.Key.ToUpperInvariant())
				: null, cancellationToken).ConfigureAwait(false);
		groupLists.Each(a => a.CommonId = commonIds[(a.ReportGroupType, a.KeyHash)]);

		object[] Values(ReportGroupList a) => new object[]
		{
			_reportId, a.GroupListId, a.CommonId, a.ReportGroupType, a.KeyHash, a.Key, a.Name, a.Color, a.IsBillable, a.CurrentChangeSequence, a.SourceId,
			string.Join(",", a.GroupIds), a.Other,
		};
		await WriteEntitiesAsync(_changedGroupLists, _groupLists, _oldGroupLists, Provider.GroupListTable, Values, Provider.UpdateGroupListSql(), Provider.DeleteGroupListSql(),
			cancellationToken).ConfigureAwait(false);

		// Group lists whose common id changed move their activities and mark their hours, as for
		// groups.
		foreach (var groupList in groupLists.Where(a => _oldGroupLists.TryGetValue(a.GroupListId, out var old) && old.CommonId != a.CommonId))
		{
			await _transaction.ExecuteAsync(DbQuery.Create(Provider.UpdateActivityCommonGroupListIdsSql(), P("ReportId", _reportId), P("GroupListId", groupList.GroupListId),
				P("CommonGroupListId", groupList.CommonId)), cancellationToken).ConfigureAwait(false);
			await AddHoursOfActivitiesAsync(Provider.GetActivitiesByGroupListIdsSql(new[] { "GroupListId" }), P("GroupListId", groupList.GroupListId), cancellationToken)
				.ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Returns common ids keyed by type and key hash; no keys means no queries and an empty result.
	/// </summary>
	private async Task<Dictionary<(byte, string), int>> GetCommonIdsAsync((byte Type, string KeyHash)[] keys, DbTable table, Func<IEnumerable<string>, string> getSql,
		Func<byte, string, DbRow> createRow, CancellationToken cancellationToken)
	{
		var result = new Dictionary<(byte, string), int>();
		async Task QueryAsync()
		{
			foreach (var type in keys.GroupBy(a => a.Type))
			{
				// Hashes are made distinct per type and named H0, H1, and so on, with the type
				// passed as short.
				var parameters = type.Select(a => a.KeyHash).Distinct().Select((a, i) => P("H" + i, a)).ToArray();
				// No ReportId parameter is passed, so common ids are matched by type and key hash
				// alone.
				var rows = await _transaction.QueryAsync(DbQuery.Create(getSql(parameters.Select(a => a.Name)), parameters.Append(P("ReportGroupType", (short)type.Key)).ToArray()),
					cancellationToken).ConfigureAwait(false);
				// Column 0 holds the common id and column 1 the key hash.
				rows.Each(a => result[(type.Key, a.Get<string>(1))] = a.Get<int>(0));
			}
		}

		await QueryAsync().ConfigureAwait(false);
		// Missing pairs are inserted, then every type is queried again to read the new ids, e.g.
		// type 1 hashes h1 stored as 7 and h2 absent: h2 is inserted and the second query returns
		// both.
		var missing = keys.Distinct().Where(a => !result.ContainsKey(a)).ToArray();
		if (missing.Length > 0)
		{
			await _transaction.InsertRowsAsync(table, missing.Select(a => createRow(a.Type, a.KeyHash)).ToArray(), cancellationToken).ConfigureAwait(false);
			await QueryAsync().ConfigureAwait(false);
		}

		return result;
	}

	/// <summary>
	/// Each id falls into one case: new and existing is inserted, stored and existing is updated,
	/// stored and now null is deleted, new and null (created and deleted in the batch) is ignored.
	/// Every id must be a key of entities.
	/// </summary>
	private async Task WriteEntitiesAsync<T>(IEnumerable<int> ids, Dictionary<int, T> entities, Dictionary<int, T> old, DbTable table, Func<T, object[]> getValues,
		string updateSql, string deleteSql, CancellationToken cancellationToken) where T : class
	{
		var inserted = new List<DbRow>();
		foreach (var id in ids)
		{
			var entity = entities[id];
			if (!old.ContainsKey(id))
			{
				if (entity != null)
				{
					inserted.Add(new DbRow(getValues(entity)));
				}
			}
			else if (entity != null)
			{
				var values = getValues(entity);
				// Each value becomes a parameter named after its column, and byte values are sent
				// as short.
				await _transaction.ExecuteAsync(DbQuery.Create(updateSql, table.Columns.Select((c, i) => P(c.Name, values[i] is byte b ? (short)b : values[i])).ToArray()),
					cancellationToken).ConfigureAwait(false);
			}
			else
			{
				// The first two columns are the report id and the entity id.
				await _transaction.ExecuteAsync(DbQuery.Create(deleteSql, P(table.Columns[0].Name, _reportId), P(table.Columns[1].Name, id)), cancellationToken)
					.ConfigureAwait(false);
			}
		}

		// Inserts go together in one call after all updates and deletes.
		await _transaction.InsertRowsAsync(table, inserted.ToArray(), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Fills common ids for rebuilt activities, writes changed activity rows, then replaces their
	/// hour rows and collects their hours.
	/// </summary>
	private async Task WriteActivitiesAsync(CancellationToken cancellationToken)
	{
		// Only activities rebuilt by this batch get common ids; loaded ones keep theirs.
		foreach (var activity in _activities.Values.Where(a => a != null && !ReferenceEquals(a, _oldActivities.GetValueOrDefault(a.ActivityId))))
		{
			// The group and group list are taken from memory or loaded, so a group changed in this
			// batch gives the CommonId just written.
			activity.CommonGroupId = activity.GroupId == null ? null : await GetCommonIdAsync(_groups, activity.GroupId.Value, a => a.CommonId, _database.GetGroupsAsync);
			activity.CommonGroupListId = activity.GroupListId == null
				? null
				: await GetCommonIdAsync(_groupLists, activity.GroupListId.Value, a => a.CommonId, _database.GetGroupListsAsync);
		}

		// Times go twice: DateTime keeps the clock time without the offset, Utc the UTC time, e.g.
		// 09:30+02:00 gives 09:30 and 07:30.
		object[] Values(ActivityReportActivity a) => new object[]
		{
			_reportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, a.IsActive, a.IsBillable,
			a.StartTime.DateTime, Utc(a.StartTime), a.EndTime.DateTime, Utc(a.EndTime), a.Notes, a.RelatedActivityId, a.SourceId,
			a.CurrentChangeSequence, a.CurrentChangeRandomValue, a.Other,
		};
		// Created and deleted activities differ from the loaded object and count; one created and
		// deleted in the batch is null in both maps and does not.
		var changed = _activities.Where(a => !ReferenceEquals(a.Value, _oldActivities.GetValueOrDefault(a.Key))).Select(a => a.Key).ToArray();
		await WriteEntitiesAsync(changed, _activities, _oldActivities, Provider.ActivityTable, Values, Provider.UpdateActivitySql(), Provider.DeleteActivitySql(), cancellationToken)
			.ConfigureAwait(false);

		// The hour rows: those of the old times that the new ones lack go, the new ones come.
		var inserted = new List<DbRow>();
		// E.g. old 09:30–10:15 covers 09:00 and 10:00, new 10:00–11:30 covers 10:00 and 11:00: the
		// 09:00 row goes, the 11:00 row comes.
		foreach (var id in changed)
		{
			var oldHours = _oldActivities.TryGetValue(id, out var old) ? GetHours(old).ToHashSet() : new HashSet<DateTime>();
			var newHours = _activities[id] == null ? new HashSet<DateTime>() : GetHours(_activities[id]).ToHashSet();
			foreach (var hour in oldHours.Except(newHours))
			{
				await _transaction.ExecuteAsync(DbQuery.Create(Provider.DeleteActivityTimeByHourSql(null), P("ReportId", _reportId), P("Hour", hour), P("ActivityId", id)),
					cancellationToken).ConfigureAwait(false);
			}

			inserted.AddRange(newHours.Except(oldHours).Select(a => new DbRow(_reportId, a, id)));
			// Old hours are kept as well, so totals drop from where the activity left.
			_hours.UnionWith(oldHours.Concat(newHours));
		}

		await _transaction.InsertRowsAsync(Provider.ActivityTimeTableByHour(), inserted.ToArray(), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// A miss loads the entity by id and caches the result, null included, so the same id is read
	/// once.
	/// </summary>
	private async Task<int?> GetCommonIdAsync<T>(Dictionary<int, T> entities, int id, Func<T, int?> getCommonId,
		Func<IDatabaseConnection, int, IEnumerable<int>, CancellationToken, Task<T[]>> load) where T : class
	{
		if (!entities.TryGetValue(id, out var entity))
		{
			entity = entities[id] = (await load(_transaction, _reportId, new[] { id }, CancellationToken.None).ConfigureAwait(false)).SingleOrDefault();
		}

		return entity == null ? null : getCommonId(entity);
	}

	/// <summary>
	/// Marks every hour of the activities the query returns for recomputation.
	/// </summary>
	private async Task AddHoursOfActivitiesAsync(string sql, DbQueryParameter parameter, CancellationToken cancellationToken)
	{
		var rows = await _transaction.QueryAsync(DbQuery.Create(sql, P("ReportId", _reportId), parameter), cancellationToken).ConfigureAwait(false);
		_hours.UnionWith(rows.SelectMany(a => GetHours(SqlActivityReportDatabase.ReadActivity(a, null))));
	}

	/// <summary>
	/// Recomputes group time totals only for the collected hours and brings stored rows in line:
	/// updates changed totals, deletes those now zero and inserts new ones.
	/// </summary>
	private async Task WriteGroupTimesAsync(CancellationToken cancellationToken)
	{
		if (_hours.Count == 0)
		{
			return;
		}

		// Activities are read over the whole span from the first collected hour to one hour past
		// the last; hours in between not collected are filtered out below.
		var from = _hours.Min();
		var to = _hours.Max().AddHours(1);
		var report = new Report(_reportId, null, _timeline.PublishKey, 0, null);
		// Only activities explicitly inactive are left out; null counts as active.
		var activities = (await _database.GetActivitiesAsync(_transaction, report, from, to, cancellationToken).ConfigureAwait(false))
			.Where(a => a.IsActive != false)
			.ToArray();
		// Groups not yet in memory are loaded so their report group type is known.
		var missingGroups = activities.Where(a => a.GroupId != null && !_groups.ContainsKey(a.GroupId.Value)).Select(a => a.GroupId.Value).ToArray();
		(await _database.GetGroupsAsync(_transaction, _reportId, missingGroups, cancellationToken).ConfigureAwait(false)).Each(a => _groups[a.GroupId] = a);

		var totals = new Dictionary<(byte Type, DateTime Hour, int CommonId), int>();
		foreach (var activity in activities)
		{
			// Without a group, or with an unknown one, the type is 0; an activity without a common
			// id adds nothing.
			var (type, commonId) = _isGroupList
				? ((byte)ReportGroupType.Tag, activity.CommonGroupListId)
				: (activity.GroupId == null ? (byte)0 : _groups.GetValueOrDefault(activity.GroupId.Value)?.ReportGroupType ?? 0, activity.CommonGroupId);
			if (commonId == null)
			{
				continue;
			}

			// Only the overlap with each collected hour counts, e.g. 09:40–11:10 with 10:00
			// collected adds 3600 seconds to 10:00.
			foreach (var hour in GetHours(activity).Where(_hours.Contains))
			{
				var start = activity.StartTime.DateTime > hour ? activity.StartTime.DateTime : hour;
				var end = activity.EndTime.DateTime < hour.AddHours(1) ? activity.EndTime.DateTime : hour.AddHours(1);
				totals[(type, hour, commonId.Value)] = totals.GetValueOrDefault((type, hour, commonId.Value)) + (int)(end - start).TotalSeconds;
			}
		}

		// Group-list schemas write only Tag totals; otherwise these four group types each get
		// their own table.
		var types = _isGroupList
			? new[] { ReportGroupType.Tag }
			: new[] { ReportGroupType.Application, ReportGroupType.Title, ReportGroupType.Website, ReportGroupType.Firm };
		foreach (var type in types.Select(a => (byte)a))
		{
			var inserted = new List<DbRow>();
			// Hours are sent in chunks of MaxHours so one query carries at most 500 hour
			// parameters.
			foreach (var hours in _hours.Chunk(MaxHours))
			{
				var parameters = hours.Select((a, i) => P("Hour" + i, a)).ToArray();
				var rows = await _transaction.QueryAsync(DbQuery.Create(Provider.GetGroupTimesSql(Day, type, parameters.Select(a => a.Name)),
					parameters.Append(P("ReportId", _reportId)).ToArray()), cancellationToken).ConfigureAwait(false);
				// Columns give the hour, the common id and the stored seconds.
				var stored = rows.ToDictionary(a => (type, a.Get<DateTime>(0), a.Get<int>(1)), a => a.Get<int>(2));
				foreach (var (key, seconds) in stored)
				{
					var total = totals.GetValueOrDefault(key);
					// A stored row with no new total is deleted; otherwise it gets the new total.
					// E.g. stored 1800 with total 3600 is updated, stored 600 with none is
					// deleted.
					var query = total > 0
						? Provider.UpdateGroupTimeQuery(Day, type, total, _reportId, key.Item2, null, key.Item3)
						: DbQuery.Create(Provider.DeleteGroupTimeSql(Day, type, null), P("ReportId", _reportId), P("Hour", key.Item2), P("CommonId", key.Item3));
					// Rows whose total is unchanged are left alone.
					if (total != seconds)
					{
						await _transaction.ExecuteAsync(query, cancellationToken).ConfigureAwait(false);
					}
				}

				var hourSet = hours.ToHashSet();
				// Totals for this chunk's hours with no stored row are inserted once all chunks of
				// the type are read.
				inserted.AddRange(totals.Where(a => a.Key.Type == type && hourSet.Contains(a.Key.Hour) && a.Value > 0 && !stored.ContainsKey(a.Key))
					.Select(a => new DbRow(_reportId, a.Key.Hour, a.Key.CommonId, a.Value)));
			}

			await _transaction.InsertRowsAsync(Provider.GroupTimeTable(Day, type), inserted.ToArray(), cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// The most hour parameters in one group-time query.
	/// </summary>
	private const int MaxHours = 500;

	/// <summary>
	/// Stores the first and last activity by start and end time, over all activities and over
	/// active ones, as the report's summary; an empty report gives null for all of them.
	/// </summary>
	private async Task WriteSummaryAsync(CancellationToken cancellationToken)
	{
		var parameters = new List<DbQueryParameter> { P("ReportId", _reportId) };
		foreach (var (prefix, onlyActive, field) in new[]
		         {
			         ("Start", false, ActivityField.StartLocalTime), ("End", false, ActivityField.EndLocalTime),
			         ("ActiveStart", true, ActivityField.StartLocalTime), ("ActiveEnd", true, ActivityField.EndLocalTime),
		         })
		{
			var row = (await _transaction.QueryAsync(DbQuery.Create(Provider.GetFirstOrLastActivitySql(onlyActive, new FirstActivityOrder(field)), P("ReportId", _reportId)),
				cancellationToken).ConfigureAwait(false)).SingleOrDefault();
			// Column 0 is the activity id; local and UTC times come from columns 1 and 2 for a
			// start, 3 and 4 for an end.
			var timeIndex = field == ActivityField.StartLocalTime ? 1 : 3;
			parameters.Add(P(prefix + "ActivityId", row?[0]));
			parameters.Add(P(prefix + "LocalTime", row?[timeIndex]));
			parameters.Add(P(prefix + "UtcTime", row?[timeIndex + 1]));
		}

		await _transaction.ExecuteAsync(DbQuery.Create(Provider.UpdateTimelineSummarySql(), parameters.ToArray()), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Yields the hours an activity covers by local clock time, starting at the hour ToHour gives
	/// for its start.
	/// </summary>
	public static IEnumerable<DateTime> GetHours(ActivityReportActivity activity)
	{
		var hour = SqlActivityReportDatabase.ToHour(activity.StartTime.DateTime);
		// At least one hour is always yielded, even if the end is not after the start; 09:30–11:00
		// gives 09:00 and 10:00 but not 11:00.
		do
		{
			yield return hour;
			hour = hour.AddHours(1);
		}
		while (hour < activity.EndTime.DateTime);
	}

	/// <summary>
	/// Gives the UTC clock time with Unspecified kind.
	/// </summary>
	private static DateTime Utc(DateTimeOffset time) => DateTime.SpecifyKind(time.UtcDateTime, DateTimeKind.Unspecified);

	private static DbQueryParameter P(string name, object value) => new(name, value);
}
