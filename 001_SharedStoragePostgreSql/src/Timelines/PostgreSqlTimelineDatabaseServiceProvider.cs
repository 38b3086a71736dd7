/*
 * Registers a PostgreSQL-backed timeline store, chosen through the attribute's PostgreSql and
 * Timeline values. RegisterServices adds the shared storage, the timeline database provider, one
 * SqlTimelineService and the environment document database. It then adds a schema updater for the
 * Timeline database, which takes its connection info from that provider.
 */
using Autofac;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Caching;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Shared.Storage.PostgreSql.DatabaseInitialization;
using Shared.Storage.PostgreSql.Timelines.ChangeLogs;

namespace Shared.Storage.PostgreSql.Timelines;

[DatabaseServiceProvider("PostgreSql", "Timeline")]
public class PostgreSqlTimelineDatabaseServiceProvider : IDatabaseServiceProvider
{
	public const string DatabaseName = "Timeline";

	private static readonly ISqlDatabaseVersionUpdater[] _updaters =
	{
		new PostgreSqlScriptUpdater(1, ChangeLogDbScripts.CreateChangeLogTable),
	};

	public void RegisterServices(ContainerBuilder builder)
	{
		builder.RegisterPostgreSqlStorage();
		builder.RegisterType<PostgreSqlTimelineDatabaseProvider>().As<ISqlTimelineDatabaseProvider>().SingleInstance();
		// One instance serves as timeline service, cache and database, so all three share its
		// state. The change observer is optional and is null when none is registered.
		builder.Register(c => new SqlTimelineService(c.Resolve<ISqlTimelineDatabaseProvider>(), c.Resolve<PostgreSqlDatabaseProvider>(), c.Resolve<TimelineEnvironmentDatabase>(), c.ResolveOptional<IObserver<TimelineChangesStored>>()))
			.As<ITimelineService>()
			.As<ITimelineCache>()
			.As<ITimelineDatabase>()
			.SingleInstance();
		builder.RegisterType<TimelineEnvironmentDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
		builder.RegisterPostgreSqlDatabaseUpdater(c => c.Resolve<ISqlTimelineDatabaseProvider>().ConnectionInfo, DatabaseName, _updaters);
	}
}
