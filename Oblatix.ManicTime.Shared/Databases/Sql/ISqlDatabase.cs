/*
 * Opens either a plain connection or a connection inside a newly started transaction.
 */
namespace Oblatix.ManicTime.Shared.Databases.Sql;

public interface ISqlDatabase
{
	Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken);

	Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken);
}
