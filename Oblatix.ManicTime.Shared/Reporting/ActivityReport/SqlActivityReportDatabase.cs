using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Databases.Sql;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql;
using Oblatix.ManicTime.Shared.Tags;
using System.Text.RegularExpressions;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// Reads and writes the Activity report tables with SQL built by Provider. There is at most one
/// report row per timeline publish key.
/// </summary>
public class SqlActivityReportDatabase : IActivityReportDatabase, IEntityReportDatabase
{
	public const string ActivityReportName = "Activity";
	/// <summary>
	/// Id and hash lists are split into chunks of this many parameters per query.
	/// QueryByValuesAsync and GetByKeysAsync add ReportId on top, so a query holds up to 501.
	/// </summary>
	private const int MaxParameters = 500;
	private readonly ISqlDatabaseProvider _databaseProvider;

	public SqlActivityReportDatabase(ISqlActivityReportDatabaseProvider provider, ISqlDatabaseProvider databaseProvider, ITimelineService timelineService)
	{
		Provider = provider;
		_databaseProvider = databaseProvider;
		TimelineService = timelineService;
	}

	public ISqlActivityReportDatabaseProvider Provider { get; }

	public ITimelineService TimelineService { get; }

	public ISqlDatabase Database => _databaseProvider.GetDatabase(Provider.ConnectionInfo);

	public IEntityReportDatabase EntityReportDatabase => this;

	/// <summary>
	/// SingleOrDefault throws if two rows share the key. A report that has never taken a batch (no
	/// SubscriptionPosition) counts as absent here, unlike in GetReportsAsync.
	/// </summary>
	public async Task<Report> GetReportAsync(string publishKey, CancellationToken cancellationToken)
	{
		var report = (await GetReportsAsync(publishKey, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
		return report?.SubscriptionPosition == null ? null : report;
	}

	public async Task<ReportGroupList[]> GetCommonGroupListsAsync(ReportGroupType reportGroupType, string keyStart, CancellationToken cancellationToken)
	{
		// Empty tags are dropped. The rest are joined with TagUtil.TagSeparator plus a space and
		// upper-cased invariantly. Backslash, % and _ get a backslash in front, and separator plus
		// % is appended. For tags A and B with separator S this gives "A" + S + " B" + S + "%".
		// With no tags the pattern is "%".
		var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(keyStart).Where(a => a.Length > 0).ToArray();
		var pattern = tags.Length == 0 ? "%" : Regex.Replace(string.Join(TagUtil.TagSeparator + " ", tags).ToUpperInvariant(), @"[\\%_]", @"\$0") + TagUtil.TagSeparator + "%";
		using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var rows = await connection.QueryAsync(DbQuery.Create(Provider.GetCommonGroupListSql(new[] { "KeyStart" }),
			new DbQueryParameter("ReportGroupType", (short)reportGroupType), new DbQueryParameter("KeyStart", pattern)), cancellationToken).ConfigureAwait(false);
		return rows.Select(a => new ReportGroupList
		{
			CommonId = a.Get<int>(0), ReportGroupType = Convert.ToByte(a[1]), KeyHash = a.Get<string>(2), Key = a.Get<string>(3), Name = a.Get<string>(4),
			Color = a.Get<string>(5), IsBillable = a.Get<bool?>(6),
		}).ToArray();
	}

	public async Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(ReportGroupType reportGroupType, string[] keys, CancellationToken cancellationToken)
	{
		// Duplicate keys collapse to one hash. With no keys no connection is opened.
		var hashes = keys.Select(ReportHelper.CreateKeyHash).Distinct().ToArray();
		if (hashes.Length == 0)
		{
			return Array.Empty<ActivityReportCommonGroup>();
		}

		using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var rows = await connection.QueryAsync(DbQuery.Create(Provider.GetGroupReportCommonGroupsSql(hashes, (byte)reportGroupType)), cancellationToken).ConfigureAwait(false);
		// Rows come back in the order of each key's first occurrence. A row whose hash is not in
		// the list would get index -1 and sort first.
		return rows.OrderBy(a => Array.IndexOf(hashes, a.Get<string>(2))).Select(a => new ActivityReportCommonGroup { Name = a.Get<string>(5) }).ToArray();
	}

	/// <summary>
	/// Counts every report, including ones never updated. The second value is always 0.
	/// </summary>
	public async Task<CacheInfo> GetCacheInfoAsync(CancellationToken cancellationToken) =>
		new((await GetReportsAsync(null, cancellationToken).ConfigureAwait(false)).Length, 0);

	public async Task<Report[]> GetReportsAsync(string publishKey, CancellationToken cancellationToken)
	{
		using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		// A null publishKey lists all reports with no parameter.
		var parameters = publishKey == null ? Array.Empty<DbQueryParameter>() : new[] { new DbQueryParameter("PublishKey", publishKey) };
		var rows = await connection.QueryAsync(DbQuery.Create(Provider.GetReportsSql(publishKey != null), parameters), cancellationToken).ConfigureAwait(false);
		// A null column 3 means the report has no position yet.
		return rows.Select(a => new Report(a.Get<int>(0), ActivityReportName, a.Get<string>(2), a.Get<int>(1),
			a[3] == null ? null : new RandomSequence(a.Get<int>(3), a.Get<int>(4)))).ToArray();
	}

	/// <summary>
	/// Returns null while the timeline has no changes. On the first run it creates the report,
	/// which starts from sequence 0. Each batch is written and committed in its own transaction,
	/// and the position advances only after the commit. A failure therefore leaves the report at
	/// the last committed batch.
	/// </summary>
	public async Task<Report> UpdateReportAsync(Timeline timeline, CancellationToken cancellationToken)
	{
		var lastChangeId = timeline.GetLastChangeId();
		if (lastChangeId == null)
		{
			return null;
		}

		var report = (await GetReportsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false)).SingleOrDefault()
			?? await CreateReportAsync(timeline, cancellationToken).ConfigureAwait(false);
		var batches = await TimelineService.GetChangesAsync(timeline, report.SubscriptionPosition?.Sequence ?? 0, lastChangeId.Sequence, cancellationToken).ConfigureAwait(false);
		foreach (var batch in batches)
		{
			// Each batch must be non-empty. The position takes the batch's last sequence but
			// always the random value of the timeline's last change.
			var position = new RandomSequence(batch[^1].Sequence, lastChangeId.RandomValue);
			using var transaction = await Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
			var writer = new ActivityReportBatchWriter(this, transaction, timeline, report.ReportId, position);
			// Changes at or below the stored position are skipped, so a batch overlapping it is
			// not applied twice. The position read here is the one updated after the previous
			// batch.
			await writer.WriteAsync(batch.Where(a => a.Sequence > (report.SubscriptionPosition?.Sequence ?? 0)).ToArray(), cancellationToken).ConfigureAwait(false);
			await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
			report = report with { SubscriptionPosition = position };
		}

		return report;
	}

	/// <summary>
	/// The SQL must return one row holding the new report id.
	/// </summary>
	private async Task<Report> CreateReportAsync(Timeline timeline, CancellationToken cancellationToken)
	{
		using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var rows = await connection.QueryAsync(DbQuery.Create(Provider.CreateReportSql(),
			new DbQueryParameter("OwnerId", timeline.OwnerId), new DbQueryParameter("PublishKey", timeline.PublishKey)), cancellationToken).ConfigureAwait(false);
		return new Report(rows.Single().Get<int>(0), ActivityReportName, timeline.PublishKey, timeline.OwnerId, null);
	}

	/// <summary>
	/// Runs outside a transaction. Each collect statement repeats in batches of 5000 until it
	/// affects no rows. This covers activities, by-hour rows, the timeline summary, and every time
	/// grouping for every group time table. Only then is the report row deleted, followed by the
	/// common group and common list collectors.
	/// </summary>
	public async Task DeleteReportAsync(Report report, CancellationToken cancellationToken)
	{
		using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var garbage = new[] { Provider.CollectActivityGarbageSql(), Provider.CollectActivityByHourGarbageSql(), Provider.CollectTimelineSummaryGarbageSql() }
			.Concat(Enum.GetValues<ActivityReportTimeGrouping>().SelectMany(grouping => Enumerable.Range(0, ActivityReportTables.GroupTimeTableNames.Count)
				.Select(type => Provider.CollectTimeGarbageSql(new ActivityReportTimeTableRule(grouping), (byte)type))));
		foreach (var sql in garbage)
		{
			while (await connection.ExecuteAsync(DbQuery.Create(sql, new DbQueryParameter("ReportId", report.ReportId), new DbQueryParameter("BatchSize", 5000)), cancellationToken)
				.ConfigureAwait(false) > 0)
			{
			}
		}

		await connection.ExecuteAsync(DbQuery.Create(Provider.DeleteReportSql(), new DbQueryParameter("ReportId", report.ReportId)), cancellationToken).ConfigureAwait(false);
		await connection.ExecuteAsync(DbQuery.Create(Provider.CollectCommonGroupGarbageSql()), cancellationToken).ConfigureAwait(false);
		await connection.ExecuteAsync(DbQuery.Create(Provider.CollectCommonGroupListGarbageSql()), cancellationToken).ConfigureAwait(false);
	}

	public async Task<ActivityReportActivity[]> GetActivitiesAsync(IDatabaseConnection connection, Report report, DateTime from, DateTime to, CancellationToken cancellationToken)
	{
		// ToHour is taken from the last tick before `to`, so a `to` exactly on the hour excludes
		// that hour: 11:00 gives 10:00. Rows with a null first column are skipped. The kept
		// activities start before `to` and either end after `from` or start exactly at it. The
		// times compared are the local clock times of the offsets.
		var rows = await connection.QueryAsync(DbQuery.Create(Provider.GetActivitiesSql(new[] { "R0" }, from, to),
			new DbQueryParameter("R0", report.ReportId), new DbQueryParameter("FromHour", ToHour(from)), new DbQueryParameter("ToHour", ToHour(to.AddTicks(-1))),
			new DbQueryParameter("FromTime", from), new DbQueryParameter("ToTime", to)), cancellationToken).ConfigureAwait(false);
		return rows.Where(a => a[0] != null).Select(a => ReadActivity(a, report.PublishKey))
			.Where(a => a.StartTime.DateTime < to && (a.EndTime.DateTime > from || a.StartTime.DateTime == from))
			.OrderBy(a => a.StartTime.DateTime).ThenBy(a => a.ActivityId).ToArray();
	}

	/// <summary>
	/// Values are deduplicated and sent in chunks as V0..Vn plus ReportId. Results are concatenated
	/// in chunk order, with no other ordering. No values means no query and an empty array.
	/// </summary>
	public async Task<T[]> QueryByValuesAsync<T>(IDatabaseConnection connection, int reportId, IEnumerable<int> values, Func<IEnumerable<string>, string> getSql,
		Func<DbRow, T> read, CancellationToken cancellationToken)
	{
		var result = new List<T>();
		foreach (var batch in values.Distinct().Chunk(MaxParameters))
		{
			var parameters = batch.Select((a, i) => new DbQueryParameter("V" + i, a)).ToArray();
			var rows = await connection.QueryAsync(DbQuery.Create(getSql(parameters.Select(a => a.Name)), parameters.Append(new DbQueryParameter("ReportId", reportId)).ToArray()),
				cancellationToken).ConfigureAwait(false);
			result.AddRange(rows.Select(read));
		}

		return result.ToArray();
	}

	public Task<ActivityReportActivity[]> GetActivitiesByIdsAsync(IDatabaseConnection connection, Report report, IEnumerable<int> activityIds, CancellationToken cancellationToken) =>
		QueryByValuesAsync(connection, report.ReportId, activityIds, Provider.GetActivitiesByIdsSql, a => ReadActivity(a, report.PublishKey), cancellationToken);

	public Task<ReportGroup[]> GetGroupsAsync(IDatabaseConnection connection, int reportId, IEnumerable<int> groupIds, CancellationToken cancellationToken) =>
		QueryByValuesAsync(connection, reportId, groupIds, a => Provider.GetGroupsSql(false, a), ReadGroup, cancellationToken);

	public Task<ReportGroupList[]> GetGroupListsAsync(IDatabaseConnection connection, int reportId, IEnumerable<int> groupListIds, CancellationToken cancellationToken) =>
		QueryByValuesAsync(connection, reportId, groupListIds, a => Provider.GetGroupListsSql(false, a), ReadGroupList, cancellationToken);

	public Task<ReportGroupList[]> GetGroupListsAsync(string publishKey, string[] keys, CancellationToken cancellationToken) =>
		GetByKeysAsync(publishKey, Provider.GroupListTable, keys, ReadGroupList, cancellationToken);

	public Task<ReportGroup[]> GetGroupsByKeysAsync(string publishKey, string[] keys, CancellationToken cancellationToken) =>
		GetByKeysAsync(publishKey, Provider.GroupTable, keys, ReadGroup, cancellationToken);

	/// <summary>
	/// Uses GetReportsAsync, so a report without a position still answers. With no report or no
	/// ids, no connection is opened.
	/// </summary>
	public async Task<ReportGroup[]> GetGroupsAsync(string publishKey, int[] groupIds, CancellationToken cancellationToken)
	{
		var report = (await GetReportsAsync(publishKey, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
		if (report == null || groupIds.Length == 0)
		{
			return Array.Empty<ReportGroup>();
		}

		using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		return await GetGroupsAsync(connection, report.ReportId, groupIds, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Only the hashes are parameters. The table and column names go into the SQL text. SkipLast(1)
	/// leaves out ReportId, which is appended last. The column order follows table.Columns, which
	/// the Read methods index by position. An unknown publish key or no keys gives an empty array.
	/// </summary>
	private async Task<T[]> GetByKeysAsync<T>(string publishKey, DbTable table, string[] keys, Func<DbRow, T> read, CancellationToken cancellationToken)
	{
		var report = (await GetReportsAsync(publishKey, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
		var result = new List<T>();
		if (report == null)
		{
			return result.ToArray();
		}

		using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		foreach (var batch in keys.Select(ReportHelper.CreateKeyHash).Distinct().Chunk(MaxParameters))
		{
			var parameters = batch.Select((a, i) => new DbQueryParameter("H" + i, a)).Append(new DbQueryParameter("ReportId", report.ReportId)).ToArray();
			var sql = $"select {string.Join(", ", table.Columns.Select(a => a.Name))} from {table.Name} where ReportId = @ReportId and KeyHash in " +
				$"({string.Join(", ", parameters.SkipLast(1).Select(a => "@" + a.Name))})";
			result.AddRange((await connection.QueryAsync(DbQuery.Create(sql, parameters), cancellationToken).ConfigureAwait(false)).Select(read));
		}

		return result.ToArray();
	}

	/// <summary>
	/// Truncates to the hour and sets Kind to Unspecified: 09:47:12.5 becomes 09:00:00.
	/// </summary>
	public static DateTime ToHour(DateTime time) => new(time.Year, time.Month, time.Day, time.Hour, 0, 0, DateTimeKind.Unspecified);

	public static ActivityReportActivity ReadActivity(DbRow a, string publishKey) => new()
	{
		ReportId = a.Get<int>(0),
		TimelinePublishKey = publishKey,
		ActivityId = a.Get<int>(1),
		Name = a.Get<string>(2),
		GroupId = a.Get<int?>(3),
		CommonGroupId = a.Get<int?>(4),
		GroupListId = a.Get<int?>(5),
		CommonGroupListId = a.Get<int?>(6),
		IsActive = a.Get<bool?>(7),
		IsBillable = a.Get<bool?>(8),
		StartTime = ToDateTimeOffset(a.Get<DateTime>(9), a.Get<DateTime>(10)),
		EndTime = ToDateTimeOffset(a.Get<DateTime>(11), a.Get<DateTime>(12)),
		Notes = a.Get<string>(13),
		RelatedActivityId = a.Get<int?>(14),
		SourceId = a.Get<string>(15),
		CurrentChangeSequence = a.Get<int>(16),
		CurrentChangeRandomValue = a.Get<int>(17),
		Other = a.Get<string>(18),
	};

	/// <summary>
	/// Column 0 is not read.
	/// </summary>
	public static ReportGroup ReadGroup(DbRow a) => new()
	{
		GroupId = a.Get<int>(1),
		CommonId = a.Get<int?>(2),
		ReportGroupType = Convert.ToByte(a[3]),
		KeyHash = a.Get<string>(4),
		GroupType = a.Get<string>(5),
		Key = a.Get<string>(6),
		Name = a.Get<string>(7),
		Color = a.Get<string>(8),
		Icon16 = a.Get<byte[]>(9),
		Icon32 = a.Get<byte[]>(10),
		IsBillable = a.Get<bool?>(11),
		CurrentChangeSequence = a.Get<int>(12),
		SourceId = a.Get<string>(13),
		Other = a.Get<string>(14),
	};

	public static ReportGroupList ReadGroupList(DbRow a) => new()
	{
		GroupListId = a.Get<int>(1),
		CommonId = a.Get<int?>(2),
		ReportGroupType = Convert.ToByte(a[3]),
		KeyHash = a.Get<string>(4),
		Key = a.Get<string>(5),
		Name = a.Get<string>(6),
		Color = a.Get<string>(7),
		IsBillable = a.Get<bool?>(8),
		CurrentChangeSequence = a.Get<int>(9),
		SourceId = a.Get<string>(10),
		GroupIds = (a.Get<string>(11) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray(),
		Other = a.Get<string>(12),
	};

	/// <summary>
	/// Offset = local − utc: a local time of 10:00 with UTC 09:00 gives +01:00. The constructor
	/// throws if the offset is not whole minutes or lies outside ±14 hours.
	/// </summary>
	private static DateTimeOffset ToDateTimeOffset(DateTime local, DateTime utc) => new(local, local - utc);

	/// <summary>
	/// Keeps the properties whose names, compared case-insensitively, match no column, as compact
	/// JSON. Gives null when nothing is left, including for null input.
	/// </summary>
	public static string GetOther(JObject values, IEnumerable<string> columnNames)
	{
		var other = new JObject((values ?? new JObject()).Properties().Where(a => !columnNames.Contains(a.Name, StringComparer.OrdinalIgnoreCase)));
		return other.HasValues ? other.ToString(Formatting.None) : null;
	}
}
