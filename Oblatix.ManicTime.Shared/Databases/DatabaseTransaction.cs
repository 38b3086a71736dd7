/*
 * Extends the connection wrapper so every command it creates is enlisted in one DbTransaction, and
 * adds batched multi-row inserts and commit. The helper opens a connection and begins a
 * transaction on it, and releases the connection again if beginning the transaction fails.
 */
using System.Data;
using System.Data.Common;
using Oblatix.ManicTime.Shared.Databases.Sql;

namespace Oblatix.ManicTime.Shared.Databases;

public class DatabaseTransaction : DatabaseConnection, IDatabaseTransaction
{
	public DatabaseTransaction(ISqlDatabase database, DbTransaction transaction, Func<Type, DbType?> getDbType, Action<DbConnection> releaseConnection)
		: base(database, transaction.Connection, getDbType, releaseConnection)
	{
		Transaction = transaction;
	}

	protected DbTransaction Transaction { get; }

	protected virtual int MaxInsertBatchSize => 100;

	public virtual async Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
	{
		// For example, 250 rows run as three inserts of 100, 100 and 50 rows.
		foreach (var batch in rows.Chunk(MaxInsertBatchSize))
		{
			// Parameter names restart in each batch as p{row}_{column}, so with 3 columns a full
			// batch of 100 rows uses p0_0 through p99_2, which is 300 parameters. Values go in
			// column order, so each row needs one value per table column.
			var parameters = batch.SelectMany((row, r) => row.Select((value, c) => new DbQueryParameter($"p{r}_{c}", value))).ToArray();
			var values = batch.Select((row, r) => "(" + string.Join(", ", row.Select((_, c) => $"@p{r}_{c}")) + ")");
			var sql = $"insert into {table.Name} ({string.Join(", ", table.Columns.Select(c => c.Name))}) values {string.Join(", ", values)}";
			await ExecuteAsync(DbQuery.Create(sql, parameters), cancellationToken).ConfigureAwait(false);
		}
	}

	public Task CommitAsync(CancellationToken cancellationToken) => Transaction.CommitAsync(cancellationToken);

	protected override DbCommand CreateCommand(DbQuery query)
	{
		var command = base.CreateCommand(query);
		command.Transaction = Transaction;
		return command;
	}

	public override void Dispose()
	{
		// The transaction is disposed before the connection is handed back to the release
		// callback.
		Transaction.Dispose();
		base.Dispose();
	}
}

public static class DatabaseTransactionHelper
{
	public static async Task<DbTransaction> StartTransactionAsync(Func<CancellationToken, Task<DbConnection>> openConnectionAsync, Action<DbConnection> releaseConnection, Func<DbConnection, DbTransaction> beginTransaction, CancellationToken cancellationToken)
	{
		var connection = await openConnectionAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			return beginTransaction(connection);
		}
		catch
		{
			releaseConnection(connection);
			throw;
		}
	}
}
