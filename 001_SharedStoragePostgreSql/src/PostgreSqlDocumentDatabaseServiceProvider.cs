/*
 * Registers, for the PostgreSql Document provider, the shared PostgreSQL storage, the document
 * database and two caching factories as Autofac singletons. Each registration reads its connection
 * info from the singleton PostgreSqlDocumentDatabaseConnectionInfoProvider when it is first
 * resolved.
 */
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Shared.Storage.PostgreSql.DocumentDb;
using Shared.Storage.PostgreSql.Sequences;

namespace Shared.Storage.PostgreSql;

/// <summary>
/// Service provider which provides document database service and storage.
/// </summary>
[DatabaseServiceProvider("PostgreSql", "Document")]
public class PostgreSqlDocumentDatabaseServiceProvider : IDatabaseServiceProvider
{
	public void RegisterServices(ContainerBuilder builder)
	{
		// Has no effect if storage was already registered on this builder.
		builder.RegisterPostgreSqlStorage();
		builder.RegisterPostgreSqlDocumentDatabase(c => c.Resolve<PostgreSqlDocumentDatabaseConnectionInfoProvider>().ConnectionInfo);

		builder
			.RegisterType<PostgreSqlDocumentDatabaseConnectionInfoProvider>()
			.SingleInstance();

		builder.Register(c => new DocumentDatabase(
				provider: c.Resolve<PostgreSqlDatabaseProvider>(),
				sqlDocumentDatabase: CreateSqlDocumentDatabase(c),
				connectionInfo: c.Resolve<PostgreSqlDocumentDatabaseConnectionInfoProvider>().ConnectionInfo))
			.SingleInstance();

		// Both caching factories are also exposed as ICacheThingsAsync, so resolving all
		// ICacheThingsAsync yields both.
		builder
			.Register(c => new DocumentDatabaseWithCachingFactory(
				documentDatabase: CreateSqlDocumentDatabase(c),
				provider: c.Resolve<PostgreSqlDatabaseProvider>(),
				connectionInfo: c.Resolve<PostgreSqlDocumentDatabaseConnectionInfoProvider>().ConnectionInfo))
			.AsSelf()
			.As<ICacheThingsAsync>()
			.SingleInstance();

		builder
			.Register(c => new SqlDocumentDatabaseWithCachingFactory(documentDatabase: CreateSqlDocumentDatabase(c)))
			.AsSelf()
			.As<ICacheThingsAsync>()
			.SingleInstance();
	}

	/// <summary>
	/// Builds a new SqlDocumentDatabase on every call. The document database and each caching
	/// factory therefore get separate instances, each built from the resolved provider and
	/// sequence.
	/// </summary>
	private SqlDocumentDatabase CreateSqlDocumentDatabase(IComponentContext c) => new(
				provider: c.Resolve<PostgreSqlDocumentDatabaseProvider>(),
				sequence: c.Resolve<PostgreSqlSequence>());
}
