/*
 * Runs each document operation on its own connection, which is opened from the provider and
 * disposed when the operation finishes; SqlDocumentDatabase does the SQL work. An error that the
 * provider classifies as a unique duplicate reaches callers as a ConcurrencyException that wraps
 * the original.
 */
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Databases.Sql;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public class DocumentDatabase
{
	private readonly ISqlDatabaseProvider _provider;
	private readonly SqlDocumentDatabase _sqlDocumentDatabase;
	private readonly SqlConnectionInfo _connectionInfo;

	public DocumentDatabase(ISqlDatabaseProvider provider, SqlDocumentDatabase sqlDocumentDatabase, SqlConnectionInfo connectionInfo)
	{
		_provider = provider;
		_sqlDocumentDatabase = sqlDocumentDatabase;
		_connectionInfo = connectionInfo;
	}

	public void Configure<T>(DocumentConfiguration<T> configuration) => _sqlDocumentDatabase.Configure(configuration);

	public Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken) =>
		RunAsync(c => _sqlDocumentDatabase.GetAsync<T>(c, query, cancellationToken), cancellationToken);

	public Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken) =>
		RunAsync(c => _sqlDocumentDatabase.DeleteAsync<T>(c, query, cancellationToken), cancellationToken);

	public Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken) =>
		RunAsync(c => _sqlDocumentDatabase.CreateAsync(c, document, cancellationToken), cancellationToken);

	public Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken) =>
		RunAsync(c => _sqlDocumentDatabase.UpdateAsync(c, document, cancellationToken), cancellationToken);

	private async Task<TResult> RunAsync<TResult>(Func<IDatabaseConnection, Task<TResult>> run, CancellationToken cancellationToken)
	{
		using var connection = await _provider.GetDatabase(_connectionInfo).OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Awaiting here, instead of returning the task, keeps the connection open until the
			// work ends and lets the work's errors reach the filter below.
			return await run(connection).ConfigureAwait(false);
		}
		catch (Exception e) when (_provider.GetExceptionType(e) == SqlDatabaseExceptionType.UniqueDuplicate)
		{
			// The filter runs before the stack unwinds, so any other exception passes through
			// untouched.
			throw new ConcurrencyException("A document with the same id or key exists already.", e);
		}
	}
}
