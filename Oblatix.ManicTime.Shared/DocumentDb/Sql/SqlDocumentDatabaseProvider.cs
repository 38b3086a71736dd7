using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.DocumentDb.Sql;

/// <summary>The statements of one kind of SQL database for the document table.</summary>
public interface ISqlDocumentDatabaseProvider
{
	/// <summary>Selects id, key, owner, timestamp, updated time and content of the matching documents.</summary>
	DbQuery GetDocuments(string documentType, DocumentQuery query);

	DbQuery DeleteDocuments(string documentType, DocumentQuery query);

	DbQuery InsertDocument(DocumentRow row);

	/// <summary>Updates the row only while its stored timestamp is still <paramref name="expectedTimestamp"/> (both may be null).</summary>
	DbQuery UpdateDocument(DocumentRow row, string expectedTimestamp);
}

/// <summary>Named counters that give ids.</summary>
public interface ISqlSequence
{
	/// <summary>The counter's next value: 1 the first time.</summary>
	Task<long> GetNextValueAsync(IDatabaseConnection connection, string name, CancellationToken cancellationToken);
}

/// <summary>One stored document: its columns and its content (JSON).</summary>
public record DocumentRow(string DocumentType, string Id, string Key, string Owner, string Index, string Timestamp, DateTime UpdatedUtcTime, string Content);
