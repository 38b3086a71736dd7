/*
 * SQL for the change-log tables. One shared changelog table holds each log's state and timestamp.
 * The three per-log table scripts contain a {TableName} placeholder that must be replaced before
 * they run.
 */
namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs;

public static class ChangeLogDbScripts
{
	public const string CreateChangeLogTable =
		"create table changelog (" +
		"changelogkey varchar(400) not null, " +
		"state text not null, " +
		"timestamp varchar(100) not null, " +
		"constraint pk_changelog primary key (changelogkey))";

	/// <summary>
	/// The placeholder also forms the constraint and index names, such as pk_{TableName}, so each
	/// substituted table gets names of its own.
	/// </summary>
	public const string CreateChangeLogChangeTable =
		"create table {TableName} (" +
		"lastsequence int not null, " +
		"contentid int not null, " +
		"constraint pk_{TableName} primary key (lastsequence))";

	public const string CreateChangeLogContentTable =
		"create table {TableName} (" +
		"contentid int not null, " +
		"content bytea not null, " +
		"constraint pk_{TableName} primary key (contentid))";

	public const string CreateEntitySourceMapTable =
		"create table {TableName} (" +
		"entitytypeid int not null, " +
		"entitysourceid varchar(400) not null, " +
		"entityid int not null, " +
		"currentchangesequence int not null, " +
		"constraint pk_{TableName} primary key (entitytypeid, entitysourceid)); " +
		"create index ix_{TableName} on {TableName} (entitytypeid, entityid)";
}
