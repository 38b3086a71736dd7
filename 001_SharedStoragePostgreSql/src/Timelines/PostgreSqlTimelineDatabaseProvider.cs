/*
 * Supplies PostgreSQL SQL text and table definitions for timeline change logs, keyed by change-log
 * key. Each change log has a change table mapping LastSequence to ContentId and a content table
 * holding Content by ContentId, and a public change log also has an entity source map table. Table
 * names come from SqlChangeLogTableNameGenerator and are placed into the SQL text directly, while
 * values go in @-named parameters that the caller binds. Connection info is read once from app
 * settings at construction.
 */
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Databases.Sql;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Shared.Storage.PostgreSql.Timelines.ChangeLogs;

namespace Shared.Storage.PostgreSql.Timelines;

public class PostgreSqlTimelineDatabaseProvider : ISqlTimelineDatabaseProvider
{
	public SqlConnectionInfo ConnectionInfo { get; }

	public PostgreSqlTimelineDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
	{
		var connInfo = appSettingsSnapshot.GetConnectionInfo(DatabaseTypes.Core);
		// A missing connection string fails construction instead of the first query.
		if (connInfo.ConnectionString == null)
		{
			throw new InvalidOperationException("Sql Server connection string missing at timeline.database.connectionString");
		}
		ConnectionInfo = connInfo;
	}

	public string GetChangeLogTablesSql()
	{
		// Lists base tables whose lowercased name starts with the change-log prefix. Underscores
		// are escaped because _ is a single-character wildcard in LIKE, and backslash is
		// PostgreSQL's default LIKE escape. A prefix such as ab_c yields like 'ab\_c%'.
		return
			"select table_name " +
			"from information_schema.tables " +
			"where lower(table_name) like '" + SqlChangeLogTableNameGenerator.TableNamePrefix.Replace("_", "\\_").ToLowerInvariant() + "%' " +
			"and table_type <> 'VIEW'";
	}

	/// <summary>
	/// The range is inclusive at both ends because of between.
	/// </summary>
	public string GetChangeRowsSql(string changeLogKey)
	{
		return
			"select LastSequence, ContentId " +
			"from " + this.GetChangeLogChangeTableName(changeLogKey) +
			" where LastSequence between @FromLastSequence and @ToLastSequence";
	}

	public string GetContentSql(string changeLogKey)
	{
		return
			"select Content " +
			"from " + this.GetChangeLogContentTableName(changeLogKey) +
			" where ContentId = @ContentId";
	}

	/// <summary>
	/// limit 1 lets the check stop at the first row; any result means the table is not empty.
	/// </summary>
	public string ChangeRowsExistSql(string changeLogKey)
	{
		return "select 1 from " + this.GetChangeLogChangeTableName(changeLogKey) + " limit 1";
	}

	public string ContentRowsExistSql(string changeLogKey)
	{
		return "select 1 from " + this.GetChangeLogContentTableName(changeLogKey) + " limit 1";
	}

	public string CreateChangeLogSql()
	{
		return
			"insert into ChangeLog(ChangeLogKey, State, Timestamp) " +
			"values (@ChangeLogKey, @State, @Timestamp)";
	}

	public string UpdateChangeLogSql()
	{
		return
			"update ChangeLog set State = @State, Timestamp = @Timestamp " +
			"where ChangeLogkey = @ChangeLogKey and Timestamp = @CurrentTimestamp";
	}

	public string CreateChangeSql(string changeLogKey)
	{
		return
			"insert into " + GetChangeLogChangeTableName(changeLogKey) + " (LastSequence, ContentId) " +
			"values(@LastSequence, @ContentId)";
	}

	public DbTable ContentTable(string changeLogKey)
	{
		return DbTable.Create(
			GetChangeLogContentTableName(changeLogKey),
			ContentTableColumns);
	}

	/// <summary>
	/// Fills the {TableName} placeholder of a script template with the generated table name.
	/// </summary>
	public string CreateChangeLogChangeTableSql(string changeLogKey)
	{
		return ChangeLogDbScripts.CreateChangeLogChangeTable.Replace("{TableName}", GetChangeLogChangeTableName(changeLogKey));
	}

	public string CreateChangeLogContentTableSql(string changeLogKey)
	{
		return ChangeLogDbScripts.CreateChangeLogContentTable.Replace("{TableName}", GetChangeLogContentTableName(changeLogKey));
	}

	public string CreateEntitySourceMapTableSql(string publicChangeLogKey)
	{
		return
			ChangeLogDbScripts
			.CreateEntitySourceMapTable
			.Replace("{TableName}", GetEntitySourceMapTableName(publicChangeLogKey));
	}

	public string DeleteChangesSql(string changeLogKey, IEnumerable<string> lastSequenceParameters)
	{
		return
			"delete from " + GetChangeLogChangeTableName(changeLogKey) + " where LastSequence in (" +
			string.Join(",", lastSequenceParameters.Select(p => "@" + p)) +
			")";
	}

	public string DeleteAllChangesSql(string changeLogKey)
	{
		return "delete from " + GetChangeLogChangeTableName(changeLogKey);
	}

	public string DeleteAllContentSql(string changeLogKey)
	{
		return "delete from " + GetChangeLogContentTableName(changeLogKey);
	}

	public string DeleteContentSql(string changeLogKey, IEnumerable<string> contentIdParameters)
	{
		return
			"delete from " + GetChangeLogContentTableName(changeLogKey) + " where ContentId in (" +
			string.Join(",", contentIdParameters.Select(p => "@" + p)) +
			")";
	}

	public string DeleteTableSql(string tableName)
	{
		return "drop table if exists " + tableName;
	}

	/// <summary>
	/// select * copies by column position, so both tables need the same column order and compatible
	/// types.
	/// </summary>
	public string CopyTableDataSql(string srcTableName, string dstTableName)
	{
		return
			"insert into " + dstTableName + " " +
			"select * from " + srcTableName;
	}

	public string GetChangeLogChangeTableName(string changeLogKey)
	{
		return SqlChangeLogTableNameGenerator.GetChangeLogChangeTableName(changeLogKey);
	}

	public string GetChangeLogContentTableName(string changeLogKey)
	{
		return SqlChangeLogTableNameGenerator.GetChangeLogContentTableName(changeLogKey);
	}

	public string GetEntitySourceMapTableName(string changeLogKey)
	{
		return SqlChangeLogTableNameGenerator.GetEntitySourceMapTableName(changeLogKey);
	}

	/// <summary>
	/// Uses the same @-prefixing as DeleteChangesSql, limited to one EntityTypeId.
	/// </summary>
	public string GetEntitySourceMapChangeIdsSql(string publicChangeLogKey, IEnumerable<string> entitySourceIdParameters)
	{
		return
			"select EntitySourceId, CurrentChangeSequence " +
			"from " + GetEntitySourceMapTableName(publicChangeLogKey) + " " +
			"where EntityTypeId = @EntityTypeId and EntitySourceId in (" +
			string.Join(",", entitySourceIdParameters.Select(p => "@" + p)) +
			")";
	}

	/// <summary>
	/// The reverse of the lookup above: it maps entity ids back to source ids for one entity type.
	/// </summary>
	public string GetEntitySourceMapSourceIdsSql(string publicChangeLogKey, IEnumerable<string> entityIdParameters)
	{
		return
			"select EntityId, EntitySourceId " +
			"from " + GetEntitySourceMapTableName(publicChangeLogKey) + " " +
			"where EntityTypeId = @EntityTypeId and EntityId in (" +
			string.Join(",", entityIdParameters.Select(p => "@" + p)) +
			")";
	}

	public DbTable EntitySourceMapTable(string publicChangeLogKey)
	{
		return DbTable.Create(GetEntitySourceMapTableName(publicChangeLogKey), EntitySourceMapTableColumns);
	}

	/// <summary>
	/// Updates every row with the given EntityTypeId and EntitySourceId.
	/// </summary>
	public string UpdateEntitySourceMapEntrySql(string publicChangeLogKey)
	{
		return
			"update " + GetEntitySourceMapTableName(publicChangeLogKey) + " " +
			"set CurrentChangeSequence = @CurrentChangeSequence " +
			"where EntityTypeId = @EntityTypeId and EntitySourceId = @EntitySourceId";
	}

	/// <summary>
	/// Each DbRow's values must follow this column order when rows are inserted into the entity
	/// source map table.
	/// </summary>
	static readonly DbColumn[] EntitySourceMapTableColumns =
		new[]
		{
			DbColumn.Create<int>("EntityTypeId"),
			DbColumn.Create<string>("EntitySourceId"),
			DbColumn.Create<int>("EntityId"),
			DbColumn.Create<int>("CurrentChangeSequence")
		};

	/// <summary>
	/// ContentId comes first, then Content. Content is a byte array, which the COPY path writes as
	/// hex.
	/// </summary>
	static readonly DbColumn[] ContentTableColumns =
		new[]
		{
			DbColumn.Create<int>("ContentId"),
			DbColumn.Create<byte[]>("Content")
		};
}
