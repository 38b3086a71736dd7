/*
 * Transaction that inserts several rows through COPY and a single row through the base insert.
 */
using System.Data.Common;
using System.Linq;
using Oblatix.ManicTime.Shared.Databases;
using Npgsql;

namespace Shared.Storage.PostgreSql;

public class PostgreSqlDatabaseTransaction : DatabaseTransaction
{
	protected override int MaxInsertBatchSize => 50;

	public PostgreSqlDatabaseTransaction(PostgreSqlDatabase database, DbTransaction transaction, Action<DbConnection> releaseConnection)
		: base(database, transaction, DbTypeMap.GetDbType, releaseConnection)
	{
	}

	public override async Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
	{
		if (!rows.Any())
		{
			return;
		}

		// Every row must carry one value per table column, matching the column list that COPY is
		// given.
		if(rows.Any(r=>r.Count != table.Columns.Length))
		{
			throw new ArgumentException($"Invalid number of columns. Expected {table.Columns.Length}.");
		}

		if (rows.Length == 1)
		{
			await base.InsertRowsAsync(table, rows, cancellationToken).ConfigureAwait(false);
			return;
		}

		// Connection must be an NpgsqlConnection for this cast; both connection paths in
		// PostgreSqlDatabaseProvider create one.
		await NpgsqlConnectionExtensions.InsertRowsUsingBulkCopyAsync((NpgsqlConnection)Connection, table, rows, cancellationToken);
	}
}
