using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Reporting;

namespace Oblatix.ManicTime.Shared.Categories;

/// <summary>A server folder: a named category that report groups (applications, documents, ...) are put in.</summary>
public class Category
{
	public int CategoryId { get; set; }

	public string Name { get; set; }

	public CategoryGroup[] Groups { get; set; } = Array.Empty<CategoryGroup>();

	/// <summary>A copy of the category with another name.</summary>
	public Category SetName(string name) => new() { CategoryId = CategoryId, Name = name.Trim(), Groups = Groups };
}

/// <summary>A report group by the schema of its timeline and the hash of its key (<see cref="ReportHelper.CreateKeyHash"/>).</summary>
public sealed record CategoryGroupKey(string SchemaName, string GroupKeyHash);

/// <summary>A report group in a category.</summary>
public class CategoryGroup
{
	/// <summary>The category that holds the group (not stored: the category's own id).</summary>
	[JsonIgnore]
	public int CategoryId { get; set; }

	public CategoryGroupKey CategoryGroupKey { get; set; }

	/// <summary>The group's key as the user picked it.</summary>
	public string DisplayKey { get; set; }

	public string Name { get; set; }

	public ReportGroupType ReportGroupType { get; set; }

	public static CategoryGroup CreateNew(CategoryGroupKey key, string displayKey, string name, ReportGroupType reportGroupType) =>
		new() { CategoryGroupKey = key, DisplayKey = displayKey, Name = name, ReportGroupType = reportGroupType };
}

public interface ICategoryDatabase
{
	/// <summary>The id of the newest category; null when there is none.</summary>
	Task<int?> GetCurrentCategoryIdAsync(CancellationToken cancellationToken);

	Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken);

	/// <summary>
	/// Adds the groups to the category of that name (names are compared ignoring case), created when missing; a group is in
	/// one category at most, so they leave the others.
	/// </summary>
	Task<Category> SetCategoryAsync(CategoryGroup[] groups, string name, CancellationToken cancellationToken);

	/// <summary>Renames the category.</summary>
	Task<Category> UpdateCategoryAsync(Category category, CancellationToken cancellationToken);

	/// <summary>Takes the groups out of every category.</summary>
	Task ClearCategoryAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken);

	/// <summary>The groups of the category of that name (none when there is no such category), with its id.</summary>
	Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken);

	/// <summary>The groups of those keys that are in a category, with its id.</summary>
	Task<CategoryGroup[]> GetCategoryGroupsAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken);

	Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken);
}
