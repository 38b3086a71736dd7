/*
 * Registers the document store's PostgreSQL services and the schema they need. The provider and
 * the sequence are single instances. An updater applies the versioned scripts to the database
 * named Document, using the connection info that the given callback returns.
 */
using Autofac;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Shared.Storage.PostgreSql.DatabaseInitialization;
using Shared.Storage.PostgreSql.Sequences;

namespace Shared.Storage.PostgreSql.DocumentDb;

public static class PostgreSqlDocumentDatabaseContainerBuilderExtensions
{
	public const string DatabaseName = "Document";

	/// <summary>
	/// Version 1 creates the document table, its two indexes and the sequence table in one script.
	/// The unique index on (documenttype, documentkey) still allows many rows with a null key,
	/// because PostgreSQL treats nulls as distinct in unique indexes.
	/// </summary>
	private static readonly ISqlDatabaseVersionUpdater[] _updaters =
	{
		new PostgreSqlScriptUpdater(1,
			"create table document (" +
			"documenttype varchar(100) not null, " +
			"id varchar(400) not null, " +
			"documentkey varchar(400) null, " +
			"owner varchar(400) null, " +
			"indexvalue varchar(400) null, " +
			"timestamp varchar(100) null, " +
			"updatedutctime timestamp not null, " +
			"content text not null, " +
			"constraint pk_document primary key (documenttype, id)); " +
			"create unique index ux_document_documentkey on document (documenttype, documentkey); " +
			"create index ix_document_indexvalue on document (documenttype, indexvalue); " +
			"create table documentsequence (" +
			"name varchar(200) not null, " +
			"value bigint not null, " +
			"constraint pk_documentsequence primary key (name))"),
	};

	public static void RegisterPostgreSqlDocumentDatabase(this ContainerBuilder builder, Func<IComponentContext, SqlConnectionInfo> getConnectionInfo)
	{
		builder.RegisterType<PostgreSqlDocumentDatabaseProvider>().SingleInstance();
		builder.RegisterType<PostgreSqlSequence>().SingleInstance();
		builder.RegisterPostgreSqlDatabaseUpdater(getConnectionInfo, DatabaseName, _updaters);
	}
}
