/*
 * Keeps an in-memory dictionary of every stored document of one type, keyed by id and converted
 * from the stored DTO form, and serves reads from it until it expires. Creates, updates and
 * deletes go to the database under a single semaphore, then patch the cached dictionary by copying
 * it and swapping in the copy, so a dictionary already handed to a reader never changes. A
 * concurrency conflict drops the cache so the next read reloads. With caching disabled every read
 * reloads, because the cache then expires at once.
 */
using Oblatix.ManicTime.Shared.Databases.Sql;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public static class DocumentDatabaseWithCachingConfiguration
{
	public static DocumentDatabaseWithCachingConfiguration<TDocument, TId, TDto> Create<TDocument, TId, TDto>(
		DocumentConfiguration<TDto> records,
		Func<TDto, TDocument> dtoToDocument,
		Func<string, TId> parseDocumentId,
		Func<TDocument, TDto> documentToDto,
		Func<TId, string> formatDocumentId,
		Func<TDocument, TId> idSelector,
		Func<TDocument, object> timestampSelector,
		Func<TDocument, DateTime> updatesSelector,
		TimeSpan cacheDuration) =>
		new(records, dtoToDocument, parseDocumentId, documentToDto, formatDocumentId, idSelector, timestampSelector, updatesSelector, cacheDuration);
}

public record DocumentDatabaseWithCachingConfiguration<TDocument, TId, TDto>(
	DocumentConfiguration<TDto> Records,
	Func<TDto, TDocument> DtoToDocument,
	Func<string, TId> ParseDocumentId,
	Func<TDocument, TDto> DocumentToDto,
	Func<TId, string> FormatDocumentId,
	Func<TDocument, TId> IdSelector,
	Func<TDocument, object> TimestampSelector,
	Func<TDocument, DateTime> UpdatesSelector,
	TimeSpan CacheDuration);

public class DocumentDatabaseWithCaching<TDocument, TId, TDto>
{
	private readonly DocumentDatabase _database;
	private readonly DocumentDatabaseWithCachingConfiguration<TDocument, TId, TDto> _configuration;
	/// <summary>
	/// SemaphoreSlim is not reentrant, so code that holds it must not call GetDocumentsAsync, which
	/// waits on it after a cache miss.
	/// </summary>
	private readonly SemaphoreSlim _lock = new(1, 1);
	/// <summary>
	/// Volatile so the lock-free fast path in GetDocumentsAsync sees the latest swap.
	/// </summary>
	private volatile Cache _cache;
	private volatile bool _cacheEnabled;

	internal DocumentDatabaseWithCaching(DocumentDatabase database, DocumentDatabaseWithCachingConfiguration<TDocument, TId, TDto> configuration, bool cacheEnabled)
	{
		_database = database;
		_configuration = configuration;
		_cacheEnabled = cacheEnabled;
		// Registers the DTO configuration with the database before any call uses it.
		database.Configure(configuration.Records);
	}

	public async Task<TDocument[]> GetAllAsync(CancellationToken cancellationToken) =>
		(await GetDocumentsAsync(cancellationToken).ConfigureAwait(false)).Values.ToArray();

	public async Task<TDocument> GetSingleAsync(TId id, CancellationToken cancellationToken) =>
		(await GetDocumentsAsync(cancellationToken).ConfigureAwait(false)).GetValueOrDefault(id);

	public Task<TDocument> CreateAsync(TDocument document, CancellationToken cancellationToken) =>
		SaveAsync(dto => _database.CreateAsync(dto, cancellationToken), document, cancellationToken);

	public Task<TDocument> UpdateAsync(TDocument document, CancellationToken cancellationToken) =>
		SaveAsync(dto => _database.UpdateAsync(dto, cancellationToken), document, cancellationToken);

	public async Task DeleteAsync(TDocument document, CancellationToken cancellationToken)
	{
		var id = _configuration.IdSelector(document);
		await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			await _database.DeleteAsync<TDto>(DocumentQuery.All.WithIds(new[] { _configuration.FormatDocumentId(id) }), cancellationToken).ConfigureAwait(false);
			// Runs only after the delete succeeds, so a failed delete leaves the cache as it was.
			Change(documents => documents.Remove(id));
		}
		finally
		{
			_lock.Release();
		}
	}

	internal void EnableCache(bool enabled)
	{
		_cacheEnabled = enabled;
		// Dropping the cache makes the next read reload it with an expiry that matches the new
		// setting.
		_cache = null;
	}

	private async Task<TDocument> SaveAsync(Func<TDto, Task<TDto>> saveAsync, TDocument document, CancellationToken cancellationToken)
	{
		await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			var saved = _configuration.DtoToDocument(await saveAsync(_configuration.DocumentToDto(document)).ConfigureAwait(false));
			// The entry is keyed by the id of the document returned from the save, not by the id
			// of the one passed in.
			Change(documents => documents[_configuration.IdSelector(saved)] = saved);
			return saved;
		}
		catch (ConcurrencyException)
		{
			// Another server changed the documents: read them anew.
			_cache = null;
			throw;
		}
		finally
		{
			_lock.Release();
		}
	}

	private void Change(Action<Dictionary<TId, TDocument>> change)
	{
		// With no cache there is nothing to patch, and the next read loads from the database.
		if (_cache is { } cache)
		{
			// Copying keeps dictionaries that GetDocumentsAsync already returned unchanged.
			var documents = new Dictionary<TId, TDocument>(cache.Documents);
			change(documents);
			_cache = cache with { Documents = documents };
		}
	}

	private async Task<Dictionary<TId, TDocument>> GetDocumentsAsync(CancellationToken cancellationToken)
	{
		if (_cache is { } cache && cache.ExpiresUtc > DateTime.UtcNow)
		{
			return cache.Documents;
		}

		await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			cache = _cache;
			// Checked again under the lock because another caller may have reloaded while this one
			// waited.
			if (cache == null || cache.ExpiresUtc <= DateTime.UtcNow)
			{
				var documents = new Dictionary<TId, TDocument>();
				foreach (var dto in await _database.GetAsync<TDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false))
				{
					var document = _configuration.DtoToDocument(dto);
					documents[_configuration.IdSelector(document)] = document;
				}
				// With caching disabled the expiry is DateTime.MinValue, so the next read reloads
				// at once. The loaded dictionary still serves this call, and Change may patch it
				// in the meantime.
				cache = new Cache(documents, _cacheEnabled ? DateTime.UtcNow + _configuration.CacheDuration : DateTime.MinValue);
				_cache = cache;
			}
			return cache.Documents;
		}
		finally
		{
			_lock.Release();
		}
	}

	private record Cache(Dictionary<TId, TDocument> Documents, DateTime ExpiresUtc);
}

public class DocumentDatabaseWithCachingFactory : SqlDocumentDatabaseWithCachingFactory
{
	private readonly ISqlDatabaseProvider _provider;
	private readonly SqlConnectionInfo _connectionInfo;

	public DocumentDatabaseWithCachingFactory(SqlDocumentDatabase documentDatabase, ISqlDatabaseProvider provider, SqlConnectionInfo connectionInfo)
		: base(documentDatabase)
	{
		_provider = provider;
		_connectionInfo = connectionInfo;
	}

	public DocumentDatabaseWithCaching<TDocument, TId, TDto> Create<TDocument, TId, TDto>(DocumentDatabaseWithCachingConfiguration<TDocument, TId, TDto> configuration) =>
		Create(_provider, _connectionInfo, configuration);
}
