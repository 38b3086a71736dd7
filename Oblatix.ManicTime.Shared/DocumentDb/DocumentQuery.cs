/*
 * Immutable filter for document reads and deletes. All sets neither ids nor indexes, and each With
 * method returns a new query that keeps the other list.
 */
namespace Oblatix.ManicTime.Shared.DocumentDb;

public class DocumentQuery
{
	public static readonly DocumentQuery All = new(null, null);

	private DocumentQuery(string[] ids, string[] indexes)
	{
		Ids = ids;
		Indexes = indexes;
	}

	public string[] Ids { get; }

	public string[] Indexes { get; }

	public DocumentQuery WithIds(string[] ids) => new(ids, Indexes);

	public DocumentQuery WithIndexes(string[] indexes) => new(Ids, indexes);

	public DocumentQuery WithIndex(string index) => WithIndexes(new[] { index });
}
