namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>Which documents of a type: all, or those with one of the ids and one of the indexes.</summary>
public class DocumentQuery
{
	public static readonly DocumentQuery All = new(null, null);

	private DocumentQuery(string[] ids, string[] indexes)
	{
		Ids = ids;
		Indexes = indexes;
	}

	/// <summary>Null for any id.</summary>
	public string[] Ids { get; }

	/// <summary>Null for any index.</summary>
	public string[] Indexes { get; }

	public DocumentQuery WithIds(string[] ids) => new(ids, Indexes);

	public DocumentQuery WithIndexes(string[] indexes) => new(Ids, indexes);

	public DocumentQuery WithIndex(string index) => WithIndexes(new[] { index });
}
