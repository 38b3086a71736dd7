/*
 * Seeds and checks the default category set in the category database. CreateDefaultCategories
 * seeds only when no current category id exists, handing off to
 * CreateOrUpdateDefaultCategoriesAsync, which writes each default and logs it.
 * CustomCategoriesExists and DeleteCustomCategories compare stored category names with the default
 * names, ignoring case, to detect or remove anything else.
 */
using System;
using System.Threading;
using Oblatix.ManicTime.Shared.Categories;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Categories
{
    public class DefaultCategoriesSaver
    {
        private readonly ICategoryDatabase _categoryDatabase;

        public DefaultCategoriesSaver(ICategoryDatabase categoryDatabase)
        {
            _categoryDatabase = categoryDatabase;
        }

        public async Task CreateOrUpdateDefaultCategoriesAsync(
            CancellationToken cancellationToken)
        {
            foreach (var category in DefaultCategories.Get())
            {
                // SetCategoryAsync is called once per default name with an empty group array, so
                // the defaults are written without groups.
                await _categoryDatabase
                    .SetCategoryAsync(new CategoryGroup[] {}, category.Name, cancellationToken)
                    .ConfigureAwait(false);

                // Logging follows each save, so a failure stops the loop with the earlier defaults
                // already saved and logged.
                ApplicationLog.WriteInfo("Default category '" + category.Name + "' created.");
            }
        }

        /// <summary>
        /// Only create default categories if current categories are missing.
        /// </summary>
        /// <returns>If default categories were created.</returns>
        public async Task<bool> CreateDefaultCategories(CancellationToken cancellationToken)
        {
            var currentCategoryId = await _categoryDatabase
                .GetCurrentCategoryIdAsync(cancellationToken)
                .ConfigureAwait(false);

            // A null current category id is the only trigger. Stored categories that exist without
            // a current id still get the defaults written over them.
            if (currentCategoryId == null)
            {
                await CreateOrUpdateDefaultCategoriesAsync(cancellationToken)
                    .ConfigureAwait(false);

                return true;
            }

            return false;
        }

        public async Task<bool> CustomCategoriesExists(CancellationToken cancellationToken)
        {
            var categories = await _categoryDatabase
                .GetAllCategoriesAsync(cancellationToken)
                .ConfigureAwait(false);

            var names = categories.Select(a => a.Name).ToArray();
            // For example, with three defaults, four stored categories count as custom on length
            // alone. Three stored categories where one name is not a default fail the name check
            // and also count as custom.
            return names.Length != DefaultCategories.Length ||
                   !AreCurrentCategoryNamesSameAsDefault(names);
        }

        private bool AreCurrentCategoryNamesSameAsDefault(string[] currentCategoryNames)
        {
            return DefaultCategories
                .GetNames()
                .All(c =>
                {
                    // Every default name must appear among the stored names, ignoring case; extra
                    // or duplicate stored names are caught by the length check instead.
                    return currentCategoryNames.Contains(c, StringComparer.OrdinalIgnoreCase);
                });
        }

        public async Task DeleteCustomCategories()
        {
            var categories = await _categoryDatabase
                .GetAllCategoriesAsync(CancellationToken.None)
                .ConfigureAwait(false);

            // Any stored category whose name is not a default name, ignoring case, is selected.
            // GetNames is evaluated again for each category.
            var itemsToDelete = categories
                .Where(a => !DefaultCategories.GetNames().Contains(a.Name,
                    StringComparer.OrdinalIgnoreCase))
                .ToArray();

            foreach (var item in itemsToDelete)
            {
                // Deletes run one at a time without cancellation, so a failure leaves the earlier
                // deletions in place.
                await _categoryDatabase.DeleteCategoryAsync(item.CategoryId, CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
    }
}
