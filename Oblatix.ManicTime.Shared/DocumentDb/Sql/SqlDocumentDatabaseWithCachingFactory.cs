/*
 * Creates caching document databases that share one SqlDocumentDatabase. It keeps each database's
 * EnableCache callback, so EnableCacheAsync switches caching for every database created so far.
 * New databases start in the last state set, which is true until first changed.
 */
using Oblatix.ManicTime.Shared.Databases.Sql;

namespace Oblatix.ManicTime.Shared.DocumentDb.Sql;

public class SqlDocumentDatabaseWithCachingFactory : ICacheThingsAsync
{
	private readonly SqlDocumentDatabase _documentDatabase;
	private readonly List<Action<bool>> _enableCaches = new();
	private bool _cacheEnabled = true;

	public SqlDocumentDatabaseWithCachingFactory(SqlDocumentDatabase documentDatabase)
	{
		_documentDatabase = documentDatabase;
	}

	public DocumentDatabaseWithCaching<TDocument, TId, TDto> Create<TDocument, TId, TDto>(ISqlDatabaseProvider provider, SqlConnectionInfo connectionInfo, DocumentDatabaseWithCachingConfiguration<TDocument, TId, TDto> configuration)
	{
		// One lock guards both the list and the flag, so a database created during
		// EnableCacheAsync either starts with the new state or receives the callback.
		lock (_enableCaches)
		{
			var database = new DocumentDatabaseWithCaching<TDocument, TId, TDto>(new DocumentDatabase(provider, _documentDatabase, connectionInfo), configuration, _cacheEnabled);
			_enableCaches.Add(database.EnableCache);
			return database;
		}
	}

	public Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
	{
		lock (_enableCaches)
		{
			_cacheEnabled = enabled;
			_enableCaches.ForEach(a => a(enabled));
		}
		return Task.CompletedTask;
	}
}
