/*
 * Creates PostgreSqlDatabase instances either over a shared connection pool, held by
 * SqlDatabaseProviderWithConnectionPool, or over a fresh connection per open. The pooled path
 * chains two factories: connection info becomes a DbConnectionPool, and the pool becomes a
 * database whose open and release delegates are the pool's own methods. It also maps Npgsql errors
 * to shared exception types and disposes the pool holder once.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Databases.Sql;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Oblatix.ManicTime.Shared.Profiling;
using Npgsql;

namespace Shared.Storage.PostgreSql;

public class PostgreSqlDatabaseProvider : ISqlDatabaseProvider, IDisposable
{
	public PostgreSqlDatabaseProvider()
	{
		this._databaseProviderWithConnectionPool = new SqlDatabaseProviderWithConnectionPool<PostgreSqlDatabase>(CreateConnectionPoolFromConnectionString, CreateDatabaseFromConnectionPool);
	}

	ISqlDatabase ISqlDatabaseProvider.GetDatabase(SqlConnectionInfo connectionInfo) => this._databaseProviderWithConnectionPool.GetDatabase(connectionInfo);

	public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
	{
		if (ex is not PostgresException postgresException)
		{
			return null;
		}

		// 23505 is PostgreSQL's unique-violation SQLSTATE. Any other PostgresException, or an
		// exception of another type, yields null.
		if (postgresException.SqlState == "23505")
		{
			return SqlDatabaseExceptionType.UniqueDuplicate;
		}

		return null;
	}

	public string GetServerInfoSql() => "select version()";

	public PostgreSqlDatabase GetNonConnectionPooledDatabase(SqlConnectionInfo connectionInfo)
	{
		return new PostgreSqlDatabase(
			connectionInfo.DatabaseType,
			connectionInfo.Key,
			async ct =>
			{
				using (Profiler.Task("PostgreSql.OpenConnection"))
				{
					// Each open builds and opens a new connection. A failed open disposes the
					// connection before rethrowing, and release disposes it rather than returning
					// it to a pool.
					var connection = new NpgsqlConnection(connectionInfo.ConnectionString);
					try
					{
						await connection.OpenAsync(ct).ConfigureAwait(false);
					}
					catch
					{
						await connection.DisposeAsync().ConfigureAwait(false);
						throw;
					}
					return connection;
				}
			},
			c => c.Dispose());
	}

	public Task CloseConnectionPoolAsync(CancellationToken cancellationToken) => this._databaseProviderWithConnectionPool.CloseConnectionPoolAsync(cancellationToken);

	public void Dispose()
	{
		// The flag, checked under the lock, makes repeated or concurrent Dispose calls dispose the
		// pool holder only once.
		lock (this._syncRoot)
		{
			if (this._isDisposed)
			{
				return;
			}

			this._databaseProviderWithConnectionPool.Dispose();

			this._isDisposed = true;
		}
	}

	private DbConnectionPool CreateConnectionPoolFromConnectionString(SqlConnectionInfo connectionInfo)
	{
		// Npgsql's built-in pooling is turned off so that DbConnectionPool alone manages reuse.
		// Unset limits default to 20 connections, one minute of idle time and one hour of age.
		var connectionStringBuilder = new NpgsqlConnectionStringBuilder(connectionInfo.ConnectionString)
			{ Pooling = false};
		return new DbConnectionPool(
			() => new NpgsqlConnection(connectionStringBuilder.ConnectionString),
			connectionInfo.ConnectionPool.MaxConnections ?? 20,
			connectionInfo.ConnectionPool.MaxConnectionIdleTime ?? TimeSpan.FromMinutes(1),
			connectionInfo.ConnectionPool.MaxConnectionAge ?? TimeSpan.FromHours(1),
			connectionInfo.ConnectionPool.Name,
			connectionPoolKey: connectionInfo.Key,
			connectionPoolDatabaseType: connectionInfo.DatabaseType);
	}

	private PostgreSqlDatabase CreateDatabaseFromConnectionPool(DbConnectionPool connectionPool)
	{
		return new PostgreSqlDatabase(
			connectionPool.DatabaseType,
			connectionPool.ConnectionInfoKey,
			connectionPool.GetConnectionAsync,
			connectionPool.ReleaseConnection);
	}

	private readonly SqlDatabaseProviderWithConnectionPool<PostgreSqlDatabase> _databaseProviderWithConnectionPool;

	private bool _isDisposed;

	private readonly object _syncRoot = new();
}
