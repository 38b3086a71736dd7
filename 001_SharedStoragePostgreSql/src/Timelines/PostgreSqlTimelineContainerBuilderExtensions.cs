using Autofac;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Caching;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Shared.Storage.PostgreSql.DatabaseInitialization;
using Shared.Storage.PostgreSql.Timelines.ChangeLogs;

namespace Shared.Storage.PostgreSql.Timelines;

public static class PostgreSqlTimelineContainerBuilderExtensions
{
	/// <summary>The name of the timeline database in the registry table.</summary>
	public const string DatabaseName = "Timeline";

	private static readonly ISqlDatabaseVersionUpdater[] _updaters =
	{
		new PostgreSqlScriptUpdater(1, ChangeLogDbScripts.CreateChangeLogTable),
	};

	/// <summary>Registers the timelines' change logs (<see cref="ITimelineService"/>) in the database of "timeline.database.connectionString", and the updater that creates their table.</summary>
	public static void RegisterPostgreSqlTimelineDatabase(this ContainerBuilder builder)
	{
		builder.RegisterType<PostgreSqlTimelineDatabaseProvider>().As<ISqlTimelineDatabaseProvider>().SingleInstance();
		builder.Register(c => new SqlTimelineService(c.Resolve<ISqlTimelineDatabaseProvider>(), c.Resolve<PostgreSqlDatabaseProvider>(), c.Resolve<TimelineEnvironmentDatabase>()))
			.As<ITimelineService>()
			.As<ITimelineCache>()
			.SingleInstance();
		builder.RegisterPostgreSqlDatabaseUpdater(c => c.Resolve<ISqlTimelineDatabaseProvider>().ConnectionInfo, DatabaseName, _updaters);
	}
}
