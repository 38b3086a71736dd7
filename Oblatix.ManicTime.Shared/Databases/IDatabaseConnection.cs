/*
 * Contracts for running queries on a connection and, inside a transaction, for bulk row inserts
 * and commit; both kinds are disposable.
 */
namespace Oblatix.ManicTime.Shared.Databases;

public interface IDatabaseConnection : IDisposable
{
	Task<int> ExecuteAsync(DbQuery query, CancellationToken cancellationToken);

	Task<DbRow[]> QueryAsync(DbQuery query, CancellationToken cancellationToken);
}

public interface IDatabaseTransaction : IDatabaseConnection
{
	Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken);

	Task CommitAsync(CancellationToken cancellationToken);
}
