/*
 * Brings a SQL database up to the newest schema version. Version updaters run in ascending order,
 * each in its own transaction that also records the new version in a registry table.
 * Initialization creates the database if needed, then, under a session lock, creates the registry
 * table and the row for this database. Without a lock provider, the update runs inside that
 * session lock. With one, the session lock is released and a lock value stored in the registry row
 * is taken instead, retrying every two seconds, and it is cleared after the update whether or not
 * the update succeeds. The extension registers the updater as a singleton database initializer.
 */
using Autofac;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Databases.Sql;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;

public interface ISqlDatabaseVersionUpdater
{
	int Version { get; }

	Task UpdateAsync(IDatabaseTransaction transaction, CancellationToken cancellationToken);
}

public interface ISqlDatabaseUpdateProviderFactory
{
	ISqlDatabaseUpdateProvider Create(SqlConnectionInfo connectionInfo);
}

public interface ISqlDatabaseUpdateProvider
{
	Task CreateDatabaseIfNotExistsAsync(CancellationToken cancellationToken);

	ISqlDatabase Database { get; }
}

public interface ISqlDatabaseRegistryTableProvider
{
	DbQuery CreateTableIfNotExists();

	DbQuery AddDatabaseIfNotExists(string databaseName);

	DbQuery GetDatabase(string databaseName);

	DbQuery SetVersion(string databaseName, int version);

	DbQuery ReplaceLock(string databaseName, string currentLock, string newLock);

	DbQuery LockSession();

	DbQuery UnlockSession();
}

public class SqlDatabaseUpdater : IDatabaseInitializer
{
	private static readonly TimeSpan LockRetryDelay = TimeSpan.FromSeconds(2);
	private readonly string _databaseName;
	private readonly SqlConnectionInfo _connectionInfo;
	private readonly ISqlDatabaseUpdateProviderFactory _updateProviderFactory;
	private readonly ISqlDatabaseRegistryTableProvider _registry;
	private readonly ISqlDatabaseVersionUpdater[] _updaters;
	private readonly IDatabaseLockProvider _lockProvider;

	public SqlDatabaseUpdater(string databaseName, SqlConnectionInfo connectionInfo, ISqlDatabaseUpdateProviderFactory updateProviderFactory, ISqlDatabaseRegistryTableProvider registry, ISqlDatabaseVersionUpdater[] updaters, IDatabaseLockProvider lockProvider)
	{
		_databaseName = databaseName;
		_connectionInfo = connectionInfo;
		_updateProviderFactory = updateProviderFactory;
		_registry = registry;
		// Sorting means versions apply in ascending order, whatever order the updaters were passed
		// in.
		_updaters = updaters.OrderBy(a => a.Version).ToArray();
		_lockProvider = lockProvider;
	}

	public async Task InitializeAsync(CancellationToken cancellationToken)
	{
		var updateProvider = _updateProviderFactory.Create(_connectionInfo);
		await updateProvider.CreateDatabaseIfNotExistsAsync(cancellationToken).ConfigureAwait(false);
		var database = updateProvider.Database;

		using var connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		await connection.ExecuteAsync(_registry.LockSession(), cancellationToken).ConfigureAwait(false);
		try
		{
			await connection.ExecuteAsync(_registry.CreateTableIfNotExists(), cancellationToken).ConfigureAwait(false);
			await connection.ExecuteAsync(_registry.AddDatabaseIfNotExists(_databaseName), cancellationToken).ConfigureAwait(false);
			// The early return still runs the finally block, so the session lock is released after
			// the update.
			if (_lockProvider == null)
			{
				await UpdateAsync(database, connection, cancellationToken).ConfigureAwait(false);
				return;
			}
		}
		finally
		{
			// CancellationToken.None makes sure a canceled initialization still releases the
			// session lock.
			await connection.ExecuteAsync(_registry.UnlockSession(), CancellationToken.None).ConfigureAwait(false);
		}

		// With a lock provider, the session lock guards only the registry's creation: held for the update, it would
		// stay with a connection that a dead server left open.
		var storedLock = await TakeStoredLockAsync(connection, cancellationToken).ConfigureAwait(false);
		try
		{
			await UpdateAsync(database, connection, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			// Clears the stored lock with CancellationToken.None, so a failed or canceled update
			// still frees it.
			await connection.ExecuteAsync(_registry.ReplaceLock(_databaseName, storedLock, null), CancellationToken.None).ConfigureAwait(false);
		}
	}

	private async Task UpdateAsync(ISqlDatabase database, IDatabaseConnection connection, CancellationToken cancellationToken)
	{
		// Row 0 holds the current version in column 0 and the stored lock in column 1. At version
		// 3 with updaters for 2, 4 and 5, only 4 and 5 run.
		var version = (await connection.QueryAsync(_registry.GetDatabase(_databaseName), cancellationToken).ConfigureAwait(false))[0].Get<int>(0);
		foreach (var updater in _updaters.Where(a => a.Version > version))
		{
			ApplicationLog.WriteInfo($"Updating database {_databaseName} to version {updater.Version}.");
			// Each version commits on its own, so a failure in version 5 leaves version 4
			// recorded, and the next run resumes at 5.
			using var transaction = await database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
			await updater.UpdateAsync(transaction, cancellationToken).ConfigureAwait(false);
			await transaction.ExecuteAsync(_registry.SetVersion(_databaseName, updater.Version), cancellationToken).ConfigureAwait(false);
			await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task<string> TakeStoredLockAsync(IDatabaseConnection connection, CancellationToken cancellationToken)
	{
		var newLock = _lockProvider.CreateLock();
		while (true)
		{
			var currentLock = (await connection.QueryAsync(_registry.GetDatabase(_databaseName), cancellationToken).ConfigureAwait(false))[0].Get<string>(1);
			// The lock may be taken when none is stored, when this owner already holds it, or when
			// its owner is no longer alive.
			if (currentLock == null || _lockProvider.IsLockOwnedByMe(currentLock) || !await _lockProvider.IsLockOwnerAliveAsync(currentLock, cancellationToken).ConfigureAwait(false))
			{
				// Only an affected-row count of one counts as success; otherwise the loop waits
				// and reads the row again.
				if (await connection.ExecuteAsync(_registry.ReplaceLock(_databaseName, currentLock, newLock), cancellationToken).ConfigureAwait(false) == 1)
				{
					return newLock;
				}
			}
			// The delay observes the token, so cancellation ends the retry loop.
			await Task.Delay(LockRetryDelay, cancellationToken).ConfigureAwait(false);
		}
	}
}

public static class SqlDatabaseUpdaterContainerBuilderExtensions
{
	public static void RegisterSqlDatabaseUpdater<TUpdateProviderFactory, TRegistryTableProvider>(this ContainerBuilder builder, Func<IComponentContext, SqlConnectionInfo> getConnectionInfo, string databaseName, params ISqlDatabaseVersionUpdater[] updaters)
		where TUpdateProviderFactory : ISqlDatabaseUpdateProviderFactory
		where TRegistryTableProvider : ISqlDatabaseRegistryTableProvider
	{
		// The lock provider is resolved as optional; when none is registered it is null, and the
		// updater uses the session-lock path.
		builder
			.Register(c => new SqlDatabaseUpdater(databaseName, getConnectionInfo(c), c.Resolve<TUpdateProviderFactory>(), c.Resolve<TRegistryTableProvider>(), updaters, c.ResolveOptional<IDatabaseLockProvider>()))
			.As<IDatabaseInitializer>()
			.SingleInstance();
	}
}
