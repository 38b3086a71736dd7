/*
 * Caches one connection pool and one database object for each pair of connection key and
 * connection string, creating both under a lock on first request. Closing idle connections and
 * disposing both work on an array of pools copied under the lock, so the lock is not held while
 * connections close.
 */
using Oblatix.ManicTime.Shared.DocumentDb.Sql;

namespace Oblatix.ManicTime.Shared.Database;

public class SqlDatabaseProviderWithConnectionPool<TDatabase> : IDisposable
{
	private readonly Func<SqlConnectionInfo, DbConnectionPool> _createConnectionPool;
	private readonly Func<DbConnectionPool, TDatabase> _createDatabase;
	private readonly Dictionary<(string Key, string ConnectionString), (DbConnectionPool Pool, TDatabase Database)> _databases = new();

	public SqlDatabaseProviderWithConnectionPool(Func<SqlConnectionInfo, DbConnectionPool> createConnectionPool, Func<DbConnectionPool, TDatabase> createDatabase)
	{
		_createConnectionPool = createConnectionPool;
		_createDatabase = createDatabase;
	}

	public TDatabase GetDatabase(SqlConnectionInfo connectionInfo)
	{
		lock (_databases)
		{
			var key = (connectionInfo.Key, connectionInfo.ConnectionString);
			if (!_databases.TryGetValue(key, out var entry))
			{
				var pool = _createConnectionPool(connectionInfo);
				_databases[key] = entry = (pool, _createDatabase(pool));
			}
			return entry.Database;
		}
	}

	public async Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
	{
		foreach (var pool in GetPools())
		{
			// Cancellation is checked between pools, not while a single pool closes its
			// connections.
			cancellationToken.ThrowIfCancellationRequested();
			await pool.CloseIdleConnectionsAsync().ConfigureAwait(false);
		}
	}

	public void Dispose()
	{
		foreach (var pool in GetPools())
		{
			pool.Dispose();
		}
	}

	private DbConnectionPool[] GetPools()
	{
		lock (_databases)
		{
			return _databases.Values.Select(a => a.Pool).ToArray();
		}
	}
}
