/*
 * Keeps categories as documents, each with a name and the category groups assigned to it, and
 * every operation reads all categories and filters them in memory. Setting a category for some
 * groups first removes those groups from every category. It then looks the category up by its
 * trimmed name, ignoring case, and either creates it with the groups or appends them. The numeric
 * id comes from the document metadata rather than from the serialized body.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.Categories;

public class CategoryDatabase : ICategoryDatabase, IDocumentDatabase
{
	private readonly DocumentDatabase _documentDatabase;

	public CategoryDatabase(DocumentDatabase documentDatabase)
	{
		_documentDatabase = documentDatabase;
	}

	public async Task<int?> GetCurrentCategoryIdAsync(CancellationToken cancellationToken) =>
		(await GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false)).Max(a => (int?)a.CategoryId);

	public async Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("CategoryDatabase.GetAllCategories"))
		{
			return (await _documentDatabase.GetAsync<Category>(DocumentQuery.All, cancellationToken).ConfigureAwait(false)).OrderBy(a => a.CategoryId).ToArray();
		}
	}

	public async Task<Category> SetCategoryAsync(CategoryGroup[] groups, string name, CancellationToken cancellationToken)
	{
		using (Profiler.Task("CategoryDatabase.SetCategory"))
		{
			// The name is trimmed, so " Work " and "Work" find the same category.
			name = name.Trim();
			if (groups.Length > 0)
			{
				// Clearing first moves the groups away from any category that held them. The
				// category read below no longer contains them, so appending them creates no
				// duplicates.
				await ClearCategoryAsync(groups.Select(a => a.CategoryGroupKey).ToArray(), cancellationToken).ConfigureAwait(false);
			}

			// SingleOrDefault expects at most one case-insensitive match and throws if there are
			// more.
			var category = (await GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (category == null)
			{
				return await _documentDatabase.CreateAsync(new Category { Name = name, Groups = groups }, cancellationToken).ConfigureAwait(false);
			}
			// With no groups, an existing category is returned unchanged; a missing one was
			// already created above with an empty group list.
			if (groups.Length == 0)
			{
				return category;
			}
			category.Groups = category.Groups.Concat(groups).ToArray();
			return await _documentDatabase.UpdateAsync(category, cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task<Category> UpdateCategoryAsync(Category category, CancellationToken cancellationToken)
	{
		using (Profiler.Task("CategoryDatabase.UpdateCategory"))
		{
			return await _documentDatabase.UpdateAsync(category, cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task ClearCategoryAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken)
	{
		using (Profiler.Task("CategoryDatabase.ClearCategory"))
		{
			// Only categories that hold at least one of the keys are rewritten, each with its own
			// update call.
			foreach (var category in (await GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.Groups.Any(g => keys.Contains(g.CategoryGroupKey))))
			{
				category.Groups = category.Groups.Where(a => !keys.Contains(a.CategoryGroupKey)).ToArray();
				await _documentDatabase.UpdateAsync(category, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	public async Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken)
	{
		var category = (await GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false))
			.SingleOrDefault(a => a.Name.Equals(categoryName?.Trim(), StringComparison.OrdinalIgnoreCase));
		// CategoryId on a group is not serialized, so it is filled in here from the parent
		// category; the group objects are changed in place. When no name matches, an empty array
		// is returned.
		return category?.Groups.Select(a =>
		{
			a.CategoryId = category.CategoryId;
			return a;
		}).ToArray() ?? Array.Empty<CategoryGroup>();
	}

	public async Task<CategoryGroup[]> GetCategoryGroupsAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken)
	{
		// CategoryGroupKey is a record, so the set compares keys by value.
		var keySet = keys.ToHashSet();
		return (await GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false))
			.SelectMany(category => category.Groups.Where(a => keySet.Contains(a.CategoryGroupKey)).Select(a =>
			{
				a.CategoryId = category.CategoryId;
				return a;
			}))
			.ToArray();
	}

	public async Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken)
	{
		using (Profiler.Task("CategoryDatabase.DeleteCategory"))
		{
			await _documentDatabase.DeleteAsync<Category>(DocumentQuery.All.WithIds(new[] { categoryId.ToString(CultureInfo.InvariantCulture) }), cancellationToken).ConfigureAwait(false);
		}
	}

	void IDocumentDatabase.Configure()
	{
		// The id comes from CategoryId, and the document key is the lower-cased name. CategoryId
		// is left out of the body and restored from the metadata id when a document is read.
		_documentDatabase.Configure(DocumentConfiguration.Create<Category>()
			.SetDocumentType("Category")
			.SetId(a => a.CategoryId)
			.SetKey(a => a.Name.ToLowerInvariant(), isGenerated: false)
			.DoNotSerialize(a => a.CategoryId)
			.SetUpdateDocumentMetadata((a, metadata) =>
			{
				a.CategoryId = int.Parse(metadata.Id, CultureInfo.InvariantCulture);
				return a;
			}));
	}
}
