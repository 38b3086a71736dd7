/*
 * Represents one PostgreSQL database as a pair of delegates that open and release connections, so
 * the same type serves pooled and unpooled setups. Plain connections and transactions both take
 * their connection from the open delegate, and each is handed the release delegate to give the
 * connection back.
 */
using System.Data;
using System.Data.Common;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Databases.Sql;

namespace Shared.Storage.PostgreSql;

public class PostgreSqlDatabase : ISqlDatabase
{
	public PostgreSqlDatabase(string databaseType, string connectionInfoKey, Func<CancellationToken, Task<DbConnection>> openConnectionAsync, Action<DbConnection> releaseConnection)
	{
		DatabaseType = databaseType;
		ConnectionInfoKey = connectionInfoKey;
		_openConnectionAsync = openConnectionAsync;
		_releaseConnection = releaseConnection;
	}

	public string DatabaseType { get; }

	public string ConnectionInfoKey { get; }

	/// <summary>
	/// Returns at once with an empty disposable. Timeout and token are not used, so nothing is
	/// locked.
	/// </summary>
	public Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		return Task.FromResult<IDisposable>(Disposable.Empty);
	}

	/// <summary>
	/// The explicit interface members forward to the typed public methods below.
	/// </summary>
	async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken)
	{
		return await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
	}

	async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken)
	{
		return await StartTransactionAsync(cancellationToken).ConfigureAwait(false);
	}

	public async Task<DatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
	{
		var connection = await _openConnectionAsync(cancellationToken).ConfigureAwait(false);
		return new DatabaseConnection(
			database: this,
			connection: connection,
			getDbType: DbTypeMap.GetDbType,
			releaseConnection: _releaseConnection);
	}

	public async Task<PostgreSqlDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
	{
		// The helper opens a connection and begins a transaction at RepeatableRead isolation. The
		// result is wrapped with the same release delegate, so the connection goes back the way it
		// came.
		var transaction = await DatabaseTransactionHelper.StartTransactionAsync(
				this._openConnectionAsync,
				this._releaseConnection,
				c => c.BeginTransaction(IsolationLevel.RepeatableRead),
				cancellationToken)
			.ConfigureAwait(false);

		return new PostgreSqlDatabaseTransaction(this, transaction, this._releaseConnection);
	}

	private readonly Func<CancellationToken, Task<DbConnection>> _openConnectionAsync;

	private readonly Action<DbConnection> _releaseConnection;
}
