/*
 * Contracts the SQL document database depends on: a provider that turns document types, queries
 * and rows into DbQuery commands, a named sequence that hands out numeric ids, and the record that
 * carries one stored document.
 */
using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.DocumentDb.Sql;

public interface ISqlDocumentDatabaseProvider
{
	DbQuery GetDocuments(string documentType, DocumentQuery query);

	DbQuery DeleteDocuments(string documentType, DocumentQuery query);

	DbQuery InsertDocument(DocumentRow row);

	DbQuery UpdateDocument(DocumentRow row, string expectedTimestamp);
}

public interface ISqlSequence
{
	Task<long> GetNextValueAsync(IDatabaseConnection connection, string name, CancellationToken cancellationToken);
}

public record DocumentRow(string DocumentType, string Id, string Key, string Owner, string Index, string Timestamp, DateTime UpdatedUtcTime, string Content);
