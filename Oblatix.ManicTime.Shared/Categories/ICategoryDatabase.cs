namespace Oblatix.ManicTime.Shared.Categories;

/// <summary>A server folder: a named category that report groups (applications, documents, ...) are put in.</summary>
public class Category
{
	public int CategoryId { get; set; }

	public string Name { get; set; }

	public CategoryGroup[] Groups { get; set; } = Array.Empty<CategoryGroup>();
}

/// <summary>A report group in a category.</summary>
public class CategoryGroup
{
}

public interface ICategoryDatabase
{
	/// <summary>The id of the newest category; null when there is none.</summary>
	Task<int?> GetCurrentCategoryIdAsync(CancellationToken cancellationToken);

	Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken);

	/// <summary>Adds the groups to the category of that name (names are compared ignoring case), created when missing.</summary>
	Task<Category> SetCategoryAsync(CategoryGroup[] groups, string name, CancellationToken cancellationToken);

	Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken);
}
