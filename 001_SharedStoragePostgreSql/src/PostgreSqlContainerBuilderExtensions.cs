/*
 * Registers the PostgreSQL storage singletons with an Autofac builder and offers a
 * PostgreSQL-typed shortcut for registering a database updater.
 */
using System.Collections.Generic;
using Autofac;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Shared.Storage.PostgreSql.DatabaseInitialization;
using Shared.Storage.PostgreSql.DatabaseRegistry;

namespace Shared.Storage.PostgreSql;

public static class PostgreSqlContainerBuilderExtensions
{
	public static void RegisterPostgreSqlStorage(this ContainerBuilder builder)
	{
		// Add returns false for a builder seen before, so repeat calls on the same builder
		// register nothing more.
		if (!_registeredBuilders.Add(builder))
		{
			return;
		}

		builder.RegisterType<PostgreSqlDatabaseProvider>().SingleInstance();
		builder.RegisterType<PostgreSqlDatabaseUpdateProviderFactory>().SingleInstance();
		builder.RegisterType<PostgreSqlDatabaseRegistryTableProvider>().SingleInstance();
	}

	/// <summary>
	/// Binds the generic updater registration to the PostgreSQL update provider factory and the
	/// registry table provider.
	/// </summary>
	public static void RegisterPostgreSqlDatabaseUpdater(this ContainerBuilder builder, Func<IComponentContext, SqlConnectionInfo> getConnectionInfo, string databaseName, params ISqlDatabaseVersionUpdater[] updaters) => builder.RegisterSqlDatabaseUpdater<PostgreSqlDatabaseUpdateProviderFactory, PostgreSqlDatabaseRegistryTableProvider>(getConnectionInfo, databaseName, updaters);

	private static readonly HashSet<ContainerBuilder> _registeredBuilders = new();
}
