/*
 * Defines the category model and the contract for its database. A category has a numeric id, a
 * name and its assigned groups. A group is identified by a schema name and a key hash, and it
 * carries display text and a report group type; its CategoryId is not serialized, so readers fill
 * it in.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Reporting;

namespace Oblatix.ManicTime.Shared.Categories;

public class Category
{
	public int CategoryId { get; set; }

	public string Name { get; set; }

	/// <summary>
	/// Defaults to an empty array, so Concat, Any and Where never get null for a new category.
	/// </summary>
	public CategoryGroup[] Groups { get; set; } = Array.Empty<CategoryGroup>();

	/// <summary>
	/// Returns a new category with a trimmed name; the same Groups array is referenced, not copied.
	/// </summary>
	public Category SetName(string name) => new() { CategoryId = CategoryId, Name = name.Trim(), Groups = Groups };
}

/// <summary>
/// Record equality makes two keys equal when their schema name and hash match, which lookups and
/// Contains depend on.
/// </summary>
public sealed record CategoryGroupKey(string SchemaName, string GroupKeyHash);

public class CategoryGroup
{
	[JsonIgnore]
	public int CategoryId { get; set; }

	public CategoryGroupKey CategoryGroupKey { get; set; }

	public string DisplayKey { get; set; }

	public string Name { get; set; }

	public ReportGroupType ReportGroupType { get; set; }

	public static CategoryGroup CreateNew(CategoryGroupKey key, string displayKey, string name, ReportGroupType reportGroupType) =>
		new() { CategoryGroupKey = key, DisplayKey = displayKey, Name = name, ReportGroupType = reportGroupType };
}

public interface ICategoryDatabase
{
	Task<int?> GetCurrentCategoryIdAsync(CancellationToken cancellationToken);

	Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken);

	Task<Category> SetCategoryAsync(CategoryGroup[] groups, string name, CancellationToken cancellationToken);

	Task<Category> UpdateCategoryAsync(Category category, CancellationToken cancellationToken);

	Task ClearCategoryAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken);

	Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken);

	Task<CategoryGroup[]> GetCategoryGroupsAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken);

	Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken);
}
