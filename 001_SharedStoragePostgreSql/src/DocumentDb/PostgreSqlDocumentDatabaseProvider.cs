/*
 * Builds the SQL for reading, deleting, inserting and updating rows in the document table; nothing
 * is executed here. Reads and deletes share the filter that Where builds. Insert and update share
 * the parameter set that Parameters builds.
 */
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;

namespace Shared.Storage.PostgreSql.DocumentDb;

public class PostgreSqlDocumentDatabaseProvider : ISqlDocumentDatabaseProvider
{
	public DbQuery GetDocuments(string documentType, DocumentQuery query) =>
		Where("select id, documentkey, owner, timestamp, updatedutctime, content from document", documentType, query);

	public DbQuery DeleteDocuments(string documentType, DocumentQuery query) => Where("delete from document", documentType, query);

	public DbQuery InsertDocument(DocumentRow row) => DbQuery.Create(
		"insert into document (documenttype, id, documentkey, owner, indexvalue, timestamp, updatedutctime, content) " +
		"values (@DocumentType, @Id, @Key, @Owner, @Index, @Timestamp, @UpdatedUtcTime, @Content)",
		Parameters(row));

	/// <summary>
	/// Optimistic concurrency: the update matches only while the stored timestamp still equals
	/// expectedTimestamp, with nulls counted as equal. A stale writer therefore updates zero rows.
	/// ExpectedTimestamp is appended after the shared parameters.
	/// </summary>
	public DbQuery UpdateDocument(DocumentRow row, string expectedTimestamp) => DbQuery.Create(
		"update document set documentkey = @Key, owner = @Owner, indexvalue = @Index, timestamp = @Timestamp, updatedutctime = @UpdatedUtcTime, content = @Content " +
		"where documenttype = @DocumentType and id = @Id and timestamp is not distinct from @ExpectedTimestamp",
		Parameters(row).Append(new DbQueryParameter("ExpectedTimestamp", expectedTimestamp)).ToArray());

	private static DbQuery Where(string sql, string documentType, DocumentQuery query)
	{
		var parameters = new List<DbQueryParameter> { new("DocumentType", documentType) };
		sql += " where documenttype = @DocumentType";
		// A null list adds no condition, but an empty array matches no rows, because = any of an
		// empty array is false. For example, Ids {a, b} with null Indexes gives: where
		// documenttype = @DocumentType and id = any(@Ids).
		if (query.Ids != null)
		{
			sql += " and id = any(@Ids)";
			parameters.Add(new DbQueryParameter("Ids", query.Ids));
		}
		if (query.Indexes != null)
		{
			sql += " and indexvalue = any(@Indexes)";
			parameters.Add(new DbQueryParameter("Indexes", query.Indexes));
		}
		return DbQuery.Create(sql, parameters.ToArray());
	}

	private static DbQueryParameter[] Parameters(DocumentRow row) => new DbQueryParameter[]
	{
		new("DocumentType", row.DocumentType),
		new("Id", row.Id),
		new("Key", row.Key),
		new("Owner", row.Owner),
		new("Index", row.Index),
		new("Timestamp", row.Timestamp),
		new("UpdatedUtcTime", row.UpdatedUtcTime),
		new("Content", row.Content),
	};
}
