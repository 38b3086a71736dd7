namespace Oblatix.ManicTime.Shared.Databases;

/// <summary>An open connection; each statement commits by itself. Disposing gives the connection back.</summary>
public interface IDatabaseConnection : IDisposable
{
	/// <summary>Runs the statement; the number of rows it changed.</summary>
	Task<int> ExecuteAsync(DbQuery query, CancellationToken cancellationToken);

	Task<DbRow[]> QueryAsync(DbQuery query, CancellationToken cancellationToken);
}

/// <summary>A transaction on its own connection; disposed without a commit, it rolls back.</summary>
public interface IDatabaseTransaction : IDatabaseConnection
{
	Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken);

	Task CommitAsync(CancellationToken cancellationToken);
}
