using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Caching;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Shared.Databases.Sql.Timelines;

/// <summary>
/// Each timeline is one changelog row holding its key, its JSON state and its timestamp. A timeline
/// with a public change log also has change and content tables, plus an entity source map table for
/// V1. All timelines are cached in one immutable dictionary. Writes are serialized and update the
/// cache only after commit.
/// </summary>
public class SqlTimelineService : ITimelineService, ITimelineCache, ITimelineDatabase
{
	/// <summary>
	/// Entity-source lookups send at most this many values per query. Example: 1200 distinct ids
	/// take three queries of 500, 500 and 200.
	/// </summary>
	private const int MaxParameters = 500;
	/// <summary>
	/// Enums are stored as names, and null properties are left out of the stored state.
	/// </summary>
	private static readonly JsonSerializerSettings StateSettings = new() { NullValueHandling = NullValueHandling.Ignore, Converters = { new StringEnumConverter() } };
	private readonly ISqlTimelineDatabaseProvider _provider;
	private readonly ISqlDatabaseProvider _databaseProvider;
	private readonly TimelineEnvironmentDatabase _environmentDatabase;
	private readonly IObserver<TimelineChangesStored> _changesStored;
	/// <summary>
	/// One writer at a time within this instance. Reads go through the immutable cache without
	/// locking.
	/// </summary>
	private readonly SemaphoreSlim _writeLock = new(1, 1);
	/// <summary>
	/// Null until the first load. After that it is only replaced as a whole, never modified in
	/// place.
	/// </summary>
	private ImmutableDictionary<string, Timeline> _timelines;

	public SqlTimelineService(ISqlTimelineDatabaseProvider provider, ISqlDatabaseProvider databaseProvider, TimelineEnvironmentDatabase environmentDatabase,
		IObserver<TimelineChangesStored> changesStored = null)
	{
		_provider = provider;
		_databaseProvider = databaseProvider;
		_environmentDatabase = environmentDatabase;
		_changesStored = changesStored;
	}

	private ISqlDatabase Database => _databaseProvider.GetDatabase(_provider.ConnectionInfo);

	/// <summary>
	/// The first access blocks synchronously on the database load.
	/// </summary>
	public IEnumerable<Timeline> Timelines => _timelines?.Values ?? LoadAsync(CancellationToken.None).GetAwaiter().GetResult().Values;

	/// <summary>
	/// A null key returns null instead of reaching the dictionary lookup.
	/// </summary>
	public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
		timelineKey == null ? null : (await LoadAsync(cancellationToken).ConfigureAwait(false)).GetValueOrDefault(timelineKey);

	public async Task<Timeline> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken) =>
		(await LoadAsync(cancellationToken).ConfigureAwait(false)).Values.FirstOrDefault(a => a.SingleInstanceKey == singleInstanceKey);

	public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) =>
		(await LoadAsync(cancellationToken).ConfigureAwait(false)).Values.ToArray();

	public async Task<Timeline> CreateTimelineAsync(CreateTimeline create, CancellationToken cancellationToken)
	{
		if (string.IsNullOrEmpty(create.TimelineKey) || create.Schema == null)
		{
			throw new ValidationException("A timeline needs a key and a schema.");
		}

		if (create.HomeEnvironment?.EnvironmentId == null)
		{
			throw new ValidationException("The timeline's environment has no environmentId.");
		}

		// Only timelines without an outside Source get a change log and its tables.
		var hasChangeLog = create.Source == null;
		var changes = create.Changes ?? Array.Empty<Change>();
		var timeline = new Timeline
		{
			TimelineKey = create.TimelineKey,
			PublishKey = Guid.NewGuid().ToString(),
			SingleInstanceKey = create.SingleInstanceKey,
			OwnerId = create.OwnerId,
			Name = create.Name,
			Schema = create.Schema,
			Source = create.Source,
			EnvironmentId = create.HomeEnvironment.EnvironmentId,
			Properties = (create.Properties ?? Array.Empty<TimelineProperty>()).ToDictionary(a => a.Name),
			DeviceUpdateState = create.DeviceUpdateState,
			UpdateProtocol = create.UpdateProtocol,
			LastUpdate = new TimelineUpdate(DateTime.UtcNow, create.CreatedFromEnvironment),
			Timestamp = RandomSequence.CreateNew(),
		};
		// The change log key is the PublishKey, a new GUID, so every created timeline gets fresh
		// table names even when a timeline key is reused.
		timeline = timeline with { PublicChangeLog = hasChangeLog ? new TimelineChangeLog(timeline.PublishKey, null) : null };
		if (changes.Length > 0)
		{
			if (!hasChangeLog)
			{
				throw new ValidationException("A timeline of an outside source has no changes.");
			}

			// Initial changes must follow on without gaps from the sequence of
			// RandomSequence.CreateNew(0), otherwise ConcurrencyException.
			timeline = timeline with { PublicChangeLog = timeline.PublicChangeLog with { LastChangeId = GetLastChangeId(timeline, RandomSequence.CreateNew(0), changes) } };
		}

		// The environment is stored before the lock and the transaction, so it stays stored even
		// if the creation fails below.
		await _environmentDatabase.CreateOrUpdateSystemEnvironmentAsync(create.HomeEnvironment, cancellationToken, false).ConfigureAwait(false);

		await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			var timelines = await LoadAsync(cancellationToken).ConfigureAwait(false);
			// A duplicate key or SingleInstanceKey in the cache is rejected under the lock. The
			// catch below covers a changelog row the cache does not know about.
			if (timelines.ContainsKey(timeline.TimelineKey)
				|| (timeline.SingleInstanceKey != null && timelines.Values.Any(a => a.SingleInstanceKey == timeline.SingleInstanceKey)))
			{
				throw new DBConcurrencyException($"Timeline '{timeline.TimelineKey}' ({timeline.SingleInstanceKey}) exists already.");
			}

			using (var transaction = await Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
			{
				try
				{
					await transaction.ExecuteAsync(DbQuery.Create(_provider.CreateChangeLogSql(),
						new DbQueryParameter("ChangeLogKey", timeline.TimelineKey),
						new DbQueryParameter("State", Serialize(timeline)),
						new DbQueryParameter("Timestamp", timeline.Timestamp.Format())), cancellationToken).ConfigureAwait(false);
				}
				catch (Exception e) when (_databaseProvider.GetExceptionType(e) == SqlDatabaseExceptionType.UniqueDuplicate)
				{
					throw new DBConcurrencyException($"Timeline '{timeline.TimelineKey}' exists already.", e);
				}

				if (hasChangeLog)
				{
					var key = timeline.PublishKey;
					await ExecuteAsync(transaction, _provider.CreateChangeLogChangeTableSql(key), cancellationToken).ConfigureAwait(false);
					await ExecuteAsync(transaction, _provider.CreateChangeLogContentTableSql(key), cancellationToken).ConfigureAwait(false);
					// The entity source map table exists only for the V1 protocol.
					if (timeline.UpdateProtocol == TimelineUpdateProtocol.V1)
					{
						await ExecuteAsync(transaction, _provider.CreateEntitySourceMapTableSql(key), cancellationToken).ConfigureAwait(false);
					}

					await WriteChangesAsync(transaction, timeline, changes, create.SourceIdMap, cancellationToken).ConfigureAwait(false);
				}

				await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
			}

			// Updated only after commit, so a failed transaction leaves the cache as it was.
			// LoadAsync above has made the cache non-null.
			_timelines = _timelines.SetItem(timeline.TimelineKey, timeline);
		}
		finally
		{
			_writeLock.Release();
		}

		// Logging and notification happen after the lock is released.
		ApplicationLog.WriteInfo($"Timeline '{timeline.TimelineKey}' ({timeline.Schema.Type.Name}) created for user {timeline.OwnerId} from {create.CreatedFromEnvironment?.ToJson()}.");
		_changesStored?.OnNext(new TimelineChangesStored(timeline.TimelineKey));
		return timeline;
	}

	public async Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment = null, CancellationToken cancellationToken = default)
	{
		await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Deleting an unknown timeline does nothing: no log entry and no notification.
			var timeline = (await LoadAsync(cancellationToken).ConfigureAwait(false)).GetValueOrDefault(timelineKey);
			if (timeline == null)
			{
				return;
			}

			using (var transaction = await Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
			{
				await transaction.ExecuteAsync(DbQuery.Create("delete from changelog where changelogkey = @ChangeLogKey",
					new DbQueryParameter("ChangeLogKey", timelineKey)), cancellationToken).ConfigureAwait(false);
				if (timeline.PublicChangeLog != null)
				{
					var key = timeline.PublicChangeLog.Key;
					foreach (var table in new[] { _provider.GetChangeLogChangeTableName(key), _provider.GetChangeLogContentTableName(key), _provider.GetEntitySourceMapTableName(key) })
					{
						await ExecuteAsync(transaction, _provider.DeleteTableSql(table), cancellationToken).ConfigureAwait(false);
					}
				}

				await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
			}

			_timelines = _timelines.Remove(timelineKey);
		}
		finally
		{
			_writeLock.Release();
		}

		ApplicationLog.WriteInfo($"Timeline '{timelineKey}' deleted ({reason}) from {environment?.ToJson()}.");
		_changesStored?.OnNext(new TimelineChangesStored(timelineKey));
	}

	/// <summary>
	/// A null expectedLastChangeId skips the optimistic check. New changes must follow the last
	/// change without gaps: with last sequence 41, they must be 42, 43 and so on.
	/// </summary>
	public async Task<Timeline> AddLegacyTimelineChangesAsync(Timeline timeline, Change[] changes, RandomSequence expectedLastChangeId, DeviceUpdateState deviceUpdateState,
		Dictionary<int, string> incomingSourceIdMap, SystemEnvironment updateEnvironment, CancellationToken cancellationToken)
	{
		if (timeline.PublicChangeLog == null)
		{
			throw new ValidationException($"Timeline '{timeline.TimelineKey}' has no change log.");
		}

		if (expectedLastChangeId != null && expectedLastChangeId != timeline.GetLastChangeId())
		{
			throw new ConcurrencyException($"The last change of timeline '{timeline.TimelineKey}' is not {expectedLastChangeId}.");
		}

		// With no changes, the last change id stays as it is. Only the device state and the update
		// metadata change.
		var lastChangeId = changes.Length == 0
			? timeline.GetLastChangeId()
			: GetLastChangeId(timeline, timeline.GetLastChangeId() ?? RandomSequence.CreateNew(0), changes);
		var updated = timeline with
		{
			PublicChangeLog = timeline.PublicChangeLog with { LastChangeId = lastChangeId },
			DeviceUpdateState = deviceUpdateState ?? timeline.DeviceUpdateState,
		};

		updated = await UpdateAsync(timeline, updated, updateEnvironment,
			(transaction, ct) => WriteChangesAsync(transaction, updated, changes, incomingSourceIdMap, ct), cancellationToken).ConfigureAwait(false);

		// The environment record is refreshed only when the update comes from the timeline's home
		// environment.
		if (updateEnvironment?.EnvironmentId != null && updateEnvironment.EnvironmentId == timeline.EnvironmentId)
		{
			await _environmentDatabase.CreateOrUpdateSystemEnvironmentAsync(updateEnvironment, cancellationToken, false).ConfigureAwait(false);
		}

		// Observers are notified only when changes were actually written.
		if (changes.Length > 0)
		{
			_changesStored?.OnNext(new TimelineChangesStored(timeline.TimelineKey));
		}

		return updated;
	}

	/// <summary>
	/// Changes metadata only; the write step does nothing. Resetting clears DeviceUpdateState to
	/// null.
	/// </summary>
	public async Task<Timeline> SetHomeEnvironmentAsync(Timeline timeline, string environmentId, bool resetDeviceUpdateState, SystemEnvironment updateEnvironment,
		CancellationToken cancellationToken)
	{
		var updated = timeline with
		{
			EnvironmentId = environmentId,
			DeviceUpdateState = resetDeviceUpdateState ? null : timeline.DeviceUpdateState,
		};
		updated = await UpdateAsync(timeline, updated, updateEnvironment, (_, _) => Task.CompletedTask, cancellationToken).ConfigureAwait(false);
		ApplicationLog.WriteInfo($"Timeline '{timeline.TimelineKey}' moved from environment {timeline.EnvironmentId} to {environmentId}.");
		return updated;
	}

	public async Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string timelineKey, int entityTypeId, int[] entityIds, CancellationToken cancellationToken)
	{
		var rows = await QueryEntitySourceMapAsync(timelineKey, entityTypeId, entityIds.Cast<object>().ToArray(), _provider.GetEntitySourceMapSourceIdsSql, cancellationToken)
			.ConfigureAwait(false);
		return rows.ToDictionary(a => a.Get<int>(0), a => a.Get<string>(1));
	}

	/// <summary>
	/// Returns one array per stored write batch, ordered by the first column. afterSequence + 1 and
	/// toSequence are passed as the bounds, and an empty range returns nothing without querying.
	/// </summary>
	public async Task<Change[][]> GetChangesAsync(Timeline timeline, int afterSequence, int toSequence, CancellationToken cancellationToken)
	{
		if (timeline.PublicChangeLog == null || toSequence <= afterSequence)
		{
			return Array.Empty<Change[]>();
		}

		var key = timeline.PublicChangeLog.Key;
		using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var rows = await connection.QueryAsync(DbQuery.Create(_provider.GetChangeRowsSql(key),
			new DbQueryParameter("FromLastSequence", afterSequence + 1),
			new DbQueryParameter("ToLastSequence", toSequence)), cancellationToken).ConfigureAwait(false);
		var batches = new List<Change[]>();
		foreach (var row in rows.OrderBy(a => a.Get<int>(0)))
		{
			var content = await connection.QueryAsync(DbQuery.Create(_provider.GetContentSql(key), new DbQueryParameter("ContentId", row.Get<int>(1))), cancellationToken)
				.ConfigureAwait(false);
			// Each change row must have exactly one content row; Single throws otherwise.
			batches.Add(Decompress(content.Single().Get<byte[]>(0)));
		}

		return batches.ToArray();
	}

	public async Task<Dictionary<string, int>> GetEntityChangeIdsAsync(string timelineKey, int entityTypeId, string[] sourceIds, CancellationToken cancellationToken)
	{
		var rows = await QueryEntitySourceMapAsync(timelineKey, entityTypeId, sourceIds.Cast<object>().ToArray(), _provider.GetEntitySourceMapChangeIdsSql, cancellationToken)
			.ConfigureAwait(false);
		return rows.ToDictionary(a => a.Get<string>(0), a => a.Get<int>(1));
	}

	private async Task<DbRow[]> QueryEntitySourceMapAsync(string timelineKey, int entityTypeId, object[] values,
		Func<string, IEnumerable<string>, string> getSql, CancellationToken cancellationToken)
	{
		var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
		// Returns nothing for a missing timeline, one without a change log, a non-V1 timeline, or
		// no values.
		if (timeline?.PublicChangeLog == null || timeline.UpdateProtocol != TimelineUpdateProtocol.V1 || values.Length == 0)
		{
			return Array.Empty<DbRow>();
		}

		using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var rows = new List<DbRow>();
		// Duplicates are removed before values are split into batches of MaxParameters.
		foreach (var batch in values.Distinct().Chunk(MaxParameters))
		{
			// Parameter names restart at v0 in every batch. EntityTypeId is appended last so that
			// SkipLast(1) yields only the value names.
			var parameters = batch.Select((value, i) => new DbQueryParameter("v" + i, value)).Append(new DbQueryParameter("EntityTypeId", entityTypeId)).ToArray();
			var sql = getSql(timeline.PublicChangeLog.Key, parameters.SkipLast(1).Select(a => a.Name));
			rows.AddRange(await connection.QueryAsync(DbQuery.Create(sql, parameters), cancellationToken).ConfigureAwait(false));
		}

		return rows.ToArray();
	}

	/// <summary>
	/// Optimistic update. The timestamp is checked against the cache under the lock, then again in
	/// SQL through CurrentTimestamp. The write step runs in the same transaction as the state
	/// update, so changes and state commit together.
	/// </summary>
	private async Task<Timeline> UpdateAsync(Timeline timeline, Timeline updated, SystemEnvironment updateEnvironment,
		Func<IDatabaseTransaction, CancellationToken, Task> write, CancellationToken cancellationToken)
	{
		// The new timestamp follows the caller's copy, not the current cache entry.
		updated = updated with { LastUpdate = new TimelineUpdate(DateTime.UtcNow, updateEnvironment), Timestamp = timeline.Timestamp.Next() };
		await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			var current = (await LoadAsync(cancellationToken).ConfigureAwait(false)).GetValueOrDefault(timeline.TimelineKey);
			if (current?.Timestamp != timeline.Timestamp)
			{
				throw new ConcurrencyException($"Timeline '{timeline.TimelineKey}' was changed or deleted since it was read.");
			}

			using (var transaction = await Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
			{
				await write(transaction, cancellationToken).ConfigureAwait(false);
				var count = await transaction.ExecuteAsync(DbQuery.Create(_provider.UpdateChangeLogSql(),
					new DbQueryParameter("ChangeLogKey", updated.TimelineKey),
					new DbQueryParameter("State", Serialize(updated)),
					new DbQueryParameter("Timestamp", updated.Timestamp.Format()),
					new DbQueryParameter("CurrentTimestamp", timeline.Timestamp.Format())), cancellationToken).ConfigureAwait(false);
				// Zero affected rows means the row changed or disappeared in the database after
				// the cache check.
				if (count == 0)
				{
					throw new ConcurrencyException($"Timeline '{timeline.TimelineKey}' was changed or deleted since it was read.");
				}

				await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
			}

			_timelines = _timelines.SetItem(updated.TimelineKey, updated);
			return updated;
		}
		finally
		{
			_writeLock.Release();
		}
	}

	/// <summary>
	/// All changes go into one compressed content row keyed by the first change's sequence, and the
	/// change row records the last. Example: changes 42–45 give content id 42 and last sequence 45.
	/// </summary>
	private async Task WriteChangesAsync(IDatabaseTransaction transaction, Timeline timeline, Change[] changes, Dictionary<int, string> sourceIdMap,
		CancellationToken cancellationToken)
	{
		if (changes.Length == 0)
		{
			return;
		}

		var key = timeline.PublicChangeLog.Key;
		var contentId = changes[0].Sequence;
		await transaction.InsertRowsAsync(_provider.ContentTable(key), new[] { new DbRow(contentId, Compress(changes)) }, cancellationToken).ConfigureAwait(false);
		await transaction.ExecuteAsync(DbQuery.Create(_provider.CreateChangeSql(key),
			new DbQueryParameter("LastSequence", changes[^1].Sequence),
			new DbQueryParameter("ContentId", contentId)), cancellationToken).ConfigureAwait(false);

		if (sourceIdMap == null || sourceIdMap.Count == 0)
		{
			return;
		}

		if (timeline.UpdateProtocol != TimelineUpdateProtocol.V1)
		{
			throw new ValidationException($"Timeline '{timeline.TimelineKey}' does not map client ids.");
		}

		// Every key in sourceIdMap must be a sequence among these changes, otherwise
		// KeyNotFoundException. Repeated sequences make ToDictionary throw.
		var changeBySequence = changes.ToDictionary(a => a.Sequence);
		var mapped = sourceIdMap.Select(a => (Change: changeBySequence[a.Key], SourceId: a.Value)).ToArray();
		// Create changes insert a new map row, with the change's sequence in two columns. Other
		// change types move an existing entry to their sequence.
		var created = mapped.Where(a => a.Change.Type == ChangeType.Create).Select(a => new DbRow(a.Change.EntityTypeId, a.SourceId, a.Change.Sequence, a.Change.Sequence)).ToArray();
		await transaction.InsertRowsAsync(_provider.EntitySourceMapTable(key), created, cancellationToken).ConfigureAwait(false);
		foreach (var (change, sourceId) in mapped.Where(a => a.Change.Type != ChangeType.Create))
		{
			await transaction.ExecuteAsync(DbQuery.Create(_provider.UpdateEntitySourceMapEntrySql(key),
				new DbQueryParameter("CurrentChangeSequence", change.Sequence),
				new DbQueryParameter("EntityTypeId", change.EntityTypeId),
				new DbQueryParameter("EntitySourceId", sourceId)), cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Sequences must follow on without gaps. Example: last 41 with changes 42, 43 returns 43,
	/// while 42, 44 throws. Callers pass only non-empty arrays, because changes[^1] throws on an
	/// empty one.
	/// </summary>
	private static RandomSequence GetLastChangeId(Timeline timeline, RandomSequence lastChangeId, Change[] changes)
	{
		for (var i = 0; i < changes.Length; i++)
		{
			if (changes[i].Sequence != lastChangeId.Sequence + 1 + i)
			{
				throw new ConcurrencyException($"The changes of timeline '{timeline.TimelineKey}' must follow its last change {lastChangeId.Sequence}.");
			}
		}

		return lastChangeId with { Sequence = changes[^1].Sequence };
	}

	public async Task<CacheInfo> GetCacheInfoAsync(CancellationToken cancellationToken)
	{
		using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var rows = await connection.QueryAsync(DbQuery.Create("select count(*) from changelog"), cancellationToken).ConfigureAwait(false);
		return new CacheInfo(rows[0].Get<long>(0), _timelines?.Count ?? 0);
	}

	/// <summary>
	/// The first load reads every changelog row. The timestamp column replaces the one in the
	/// stored JSON.
	/// </summary>
	private async Task<ImmutableDictionary<string, Timeline>> LoadAsync(CancellationToken cancellationToken)
	{
		var timelines = _timelines;
		if (timelines != null)
		{
			return timelines;
		}

		using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var rows = await connection.QueryAsync(DbQuery.Create("select changelogkey, state, timestamp from changelog"), cancellationToken).ConfigureAwait(false);
		timelines = rows
			.Select(a => JsonConvert.DeserializeObject<Timeline>(a.Get<string>(1), StateSettings) with { Timestamp = RandomSequence.Parse(a.Get<string>(2)) })
			.ToImmutableDictionary(a => a.TimelineKey);
		// Two concurrent first loads both query, but only the first dictionary stored is kept, so
		// every caller shares the same cache.
		return Interlocked.CompareExchange(ref _timelines, timelines, null) ?? timelines;
	}

	private static Task ExecuteAsync(IDatabaseConnection connection, string sql, CancellationToken cancellationToken) =>
		connection.ExecuteAsync(DbQuery.Create(sql), cancellationToken);

	/// <summary>
	/// The timestamp is kept out of the JSON, because its own column is what the concurrency check
	/// compares.
	/// </summary>
	private static string Serialize(Timeline timeline) => JsonConvert.SerializeObject(timeline with { Timestamp = null }, StateSettings);

	private static Change[] Decompress(byte[] content)
	{
		using var gzip = new GZipStream(new MemoryStream(content), CompressionMode.Decompress);
		using var reader = new StreamReader(gzip, Encoding.UTF8);
		// Dates inside changes are read back as DateTimeOffset, keeping their offsets.
		var settings = new JsonSerializerSettings(JsonSettings.Default) { DateParseHandling = DateParseHandling.DateTimeOffset };
		return JsonConvert.DeserializeObject<Change[]>(reader.ReadToEnd(), settings);
	}

	private static byte[] Compress(Change[] changes)
	{
		using var stream = new MemoryStream();
		// The gzip stream must be disposed before ToArray so that its final block is written to
		// the memory stream.
		using (var gzip = new GZipStream(stream, CompressionLevel.Fastest))
		{
			gzip.Write(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(changes, JsonSettings.Default)));
		}

		return stream.ToArray();
	}
}
