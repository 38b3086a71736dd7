/*
 * Maps typed documents to SQL rows and back. Configure registers one DocumentConfiguration per CLR
 * type; that configuration supplies the document type name, id handling and row conversion. The
 * provider builds the SQL that each method runs on the caller's connection. A type must be
 * configured before any other method uses it, or GetConfiguration throws. Create and Update return
 * the document rebuilt from the row they wrote, without querying it again.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.DocumentDb.Sql;

public class SqlDocumentDatabase
{
	private readonly ISqlDocumentDatabaseProvider _provider;
	private readonly ISqlSequence _sequence;
	/// <summary>
	/// Keyed by document CLR type, and each value is a DocumentConfiguration of that same type,
	/// which GetConfiguration casts back. Configuring a type a second time replaces the earlier
	/// entry.
	/// </summary>
	private readonly ConcurrentDictionary<Type, object> _configurations = new();

	public SqlDocumentDatabase(ISqlDocumentDatabaseProvider provider, ISqlSequence sequence)
	{
		_provider = provider;
		_sequence = sequence;
	}

	public void Configure<T>(DocumentConfiguration<T> configuration) => _configurations[typeof(T)] = configuration;

	public async Task<T[]> GetAsync<T>(IDatabaseConnection connection, DocumentQuery query, CancellationToken cancellationToken)
	{
		var configuration = GetConfiguration<T>();
		var rows = await connection.QueryAsync(_provider.GetDocuments(configuration.DocumentType, query), cancellationToken).ConfigureAwait(false);
		// Result columns are read by position: 0 id, 1 key, 2 owner, 3 timestamp, 4 updated time,
		// 5 content. Index is not read and stays null.
		return rows
			.Select(r => configuration.Read(new DocumentRow(configuration.DocumentType, r.Get<string>(0), r.Get<string>(1), r.Get<string>(2), null, r.Get<string>(3), r.Get<DateTime>(4), r.Get<string>(5))))
			.ToArray();
	}

	public Task<int> DeleteAsync<T>(IDatabaseConnection connection, DocumentQuery query, CancellationToken cancellationToken) =>
		connection.ExecuteAsync(_provider.DeleteDocuments(GetConfiguration<T>().DocumentType, query), cancellationToken);

	public async Task<T> CreateAsync<T>(IDatabaseConnection connection, T document, CancellationToken cancellationToken)
	{
		var configuration = GetConfiguration<T>();
		var id = configuration.GetId(document);
		if (configuration.LacksId(document))
		{
			// The sequence name is "document." plus the document type, so each type counts on its
			// own; a next value of 42 becomes id "42". With neither a GUID nor a sequence
			// configured, the caller must supply the id.
			id = configuration.IsIdGuid ? Guid.NewGuid().ToString()
				: configuration.UsesSequence ? (await _sequence.GetNextValueAsync(connection, "document." + configuration.DocumentType, cancellationToken).ConfigureAwait(false)).ToString(CultureInfo.InvariantCulture)
				: throw new InvalidOperationException($"A {configuration.DocumentType} document needs an id.");
		}
		var row = configuration.CreateRow(document, id, isNew: true);
		await connection.ExecuteAsync(_provider.InsertDocument(row), cancellationToken).ConfigureAwait(false);
		return configuration.Read(row);
	}

	public async Task<T> UpdateAsync<T>(IDatabaseConnection connection, T document, CancellationToken cancellationToken)
	{
		var configuration = GetConfiguration<T>();
		var row = configuration.CreateRow(document, configuration.GetId(document), isNew: false);
		// The expected timestamp comes from the document as the caller read it. Zero affected rows
		// means the row no longer matches, so it is reported as ConcurrencyException rather than
		// silently lost.
		if (await connection.ExecuteAsync(_provider.UpdateDocument(row, configuration.GetTimestamp(document)), cancellationToken).ConfigureAwait(false) == 0)
		{
			throw new ConcurrencyException($"The {row.DocumentType} document {row.Id} was changed or deleted since it was read.");
		}
		return configuration.Read(row);
	}

	private DocumentConfiguration<T> GetConfiguration<T>() =>
		_configurations.TryGetValue(typeof(T), out var configuration)
			? (DocumentConfiguration<T>)configuration
			: throw new InvalidOperationException($"Document type {typeof(T).Name} is not configured.");
}
