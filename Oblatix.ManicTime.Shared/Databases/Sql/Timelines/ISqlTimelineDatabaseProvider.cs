using Oblatix.ManicTime.Shared.DocumentDb.Sql;

namespace Oblatix.ManicTime.Shared.Databases.Sql.Timelines;

/// <summary>
/// The statements of one SQL server for the timeline change logs: the table ChangeLog (a row for each timeline: its state and
/// timestamp) and, for each change log key, a table of changes (the last sequence of each batch and its content id), a
/// table of contents, and a map of the clients' entity ids. Parameters are written @Name.
/// </summary>
public interface ISqlTimelineDatabaseProvider
{
	SqlConnectionInfo ConnectionInfo { get; }

	/// <summary>Parameters ChangeLogKey, State, Timestamp.</summary>
	string CreateChangeLogSql();

	/// <summary>Parameters ChangeLogKey, State, Timestamp and CurrentTimestamp, which the stored one must be.</summary>
	string UpdateChangeLogSql();

	string CreateChangeLogChangeTableSql(string changeLogKey);

	string CreateChangeLogContentTableSql(string changeLogKey);

	string CreateEntitySourceMapTableSql(string publicChangeLogKey);

	/// <summary>Parameters LastSequence, ContentId.</summary>
	string CreateChangeSql(string changeLogKey);

	DbTable ContentTable(string changeLogKey);

	/// <summary>LastSequence and ContentId of the batches that end between the parameters FromLastSequence and ToLastSequence.</summary>
	string GetChangeRows(string changeLogKey);

	/// <summary>The Content of parameter ContentId.</summary>
	string GetContentSql(string changeLogKey);

	DbTable EntitySourceMapTable(string publicChangeLogKey);

	/// <summary>Parameters CurrentChangeSequence, EntityTypeId, EntitySourceId.</summary>
	string UpdateEntitySourceMapEntrySql(string publicChangeLogKey);

	/// <summary>EntitySourceId and CurrentChangeSequence of the given source ids; parameter EntityTypeId.</summary>
	string GetEntitySourceMapChangeIdsSql(string publicChangeLogKey, IEnumerable<string> entitySourceIdParameters);

	/// <summary>EntityId and EntitySourceId of the given entity ids; parameter EntityTypeId.</summary>
	string GetEntitySourceMapSourceIdsSql(string publicChangeLogKey, IEnumerable<string> entityIdParameters);

	string GetChangeLogChangeTableName(string changeLogKey);

	string GetChangeLogContentTableName(string changeLogKey);

	string GetEntitySourceMapTableName(string changeLogKey);

	string DeleteTableSql(string tableName);
}
