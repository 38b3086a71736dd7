using Oblatix.ManicTime.Shared.DocumentDb.Sql;

namespace Oblatix.ManicTime.Shared.Databases.Sql.Timelines;

/// <summary>
/// SQL text for one database kind. Table names are derived from the key passed in, which
/// SqlTimelineService takes from the timeline's public change log, not from the timeline key.
/// </summary>
public interface ISqlTimelineDatabaseProvider
{
	SqlConnectionInfo ConnectionInfo { get; }

	string CreateChangeLogSql();

	string UpdateChangeLogSql();

	string CreateChangeLogChangeTableSql(string changeLogKey);

	string CreateChangeLogContentTableSql(string changeLogKey);

	string CreateEntitySourceMapTableSql(string publicChangeLogKey);

	string CreateChangeSql(string changeLogKey);

	DbTable ContentTable(string changeLogKey);

	string GetChangeRowsSql(string changeLogKey);

	string GetContentSql(string changeLogKey);

	DbTable EntitySourceMapTable(string publicChangeLogKey);

	string UpdateEntitySourceMapEntrySql(string publicChangeLogKey);

	/// <summary>
	/// The parameter names are "v0", "v1" and so on, at most 500 per call. EntityTypeId is supplied
	/// as a separate parameter.
	/// </summary>
	string GetEntitySourceMapChangeIdsSql(string publicChangeLogKey, IEnumerable<string> entitySourceIdParameters);

	string GetEntitySourceMapSourceIdsSql(string publicChangeLogKey, IEnumerable<string> entityIdParameters);

	string GetChangeLogChangeTableName(string changeLogKey);

	string GetChangeLogContentTableName(string changeLogKey);

	string GetEntitySourceMapTableName(string changeLogKey);

	/// <summary>
	/// The table name goes into the SQL text itself, not into a parameter.
	/// </summary>
	string DeleteTableSql(string tableName);
}
