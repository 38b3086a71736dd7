/*
 * Exposes web UI endpoints for reading and editing categories, called server folders here, through
 * the category database. Reads load the full category list and filter it in memory. Each write
 * returns without acting when the caller holds ModifyNotAllowed, then asserts EditServerFolders
 * before touching the database. Writes pass CancellationToken.None, so request cancellation does
 * not stop them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Reporting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    [Route("ui-api/analytics/serverFolders")]
    public class ServerFoldersController : Controller
    {
        private readonly ICategoryDatabase _categoryDatabase;
        private readonly IAuthorizer _authorizer;

        public ServerFoldersController(ICategoryDatabase categoryDatabase, IAuthorizer authorizer)
        {
            _categoryDatabase = categoryDatabase;
            _authorizer = authorizer;
        }

        [Authorize]
        [HttpGet("getAll")]
        public async Task<object> GetAll(CancellationToken cancellationToken)
        {
            var data = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken);
            return data.Select(a => new CategoryViewModel(a.CategoryId, a.Name));
        }

        [Authorize]
        [HttpGet("getDefaults")]
        public async Task<object> GetDefaults(CancellationToken cancellationToken)
        {
            var data = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken);
            // Keeps stored categories whose names match a default name, ignoring case. It replaces
            // each stored name with the default's own spelling and order, adds a Neutral entry
            // with id 0 and order 5, and then sorts by order.
            var result = data.Where(a => DefaultCategories.GetNames().Contains(a.Name, StringComparer.OrdinalIgnoreCase)).Select(a =>
                new CategoryViewModel(a.CategoryId, DefaultCategories.GetByName(a.Name).Name,
                    DefaultCategories.GetByName(a.Name).Order)).ToList();
            result.Add(new CategoryViewModel(0, "Neutral", 5));
            return result.OrderBy(a => a.Order);
        }

        [Authorize]
        [HttpGet("getSingle")]
        public async Task<object> GetSingle(string displayKey, CancellationToken cancellationToken)
        {
            var data = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken);
            // Compares names against the URL-decoded displayKey, ignoring case, and returns null
            // when nothing matches.
            return data.Select(a => new CategoryViewModel(a.CategoryId, a.Name))
                .FirstOrDefault(a => a.Name.Equals(QueryStringHelper.UrlDecode(displayKey), StringComparison.OrdinalIgnoreCase));
        }

        [Authorize]
        [HttpPost("setServerFolder")]
        public async Task<CategoryViewModel> SetServerFolder(string folderName, int type, string displayKey,
            string name)
        {
            // A caller holding ModifyNotAllowed gets null back and nothing is saved; otherwise the
            // assertion below must pass.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
                return null;

            await _authorizer.AssertAuthorizationAsync(Operation.EditServerFolders, CancellationToken.None);

            // The int type is narrowed to a byte before it becomes a ReportGroupType. Its schema
            // name plus a hash of displayKey form the group key, and ClearServerFolder builds the
            // same key from the same inputs, so it can undo this assignment.
            var entityType = ReportGroupTypeMap.GetSchemaName((ReportGroupType) (byte) type);

            var groupServerFolder = CategoryGroup.CreateNew(
                new CategoryGroupKey(entityType, ReportHelper.CreateKeyHash(displayKey)),
                displayKey, name, (ReportGroupType) (byte) type);

            // Assigns the new group to the folder named folderName and returns the resulting
            // category's id and name.
            var result = await _categoryDatabase.SetCategoryAsync(new[] {groupServerFolder}, folderName,
                CancellationToken.None);

            return new CategoryViewModel(result.CategoryId, result.Name);
        }

        [Authorize]
        [HttpPost("clearServerFolder")]
        public async Task ClearServerFolder(int type, string displayKey)
        {
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
                return;

            await _authorizer.AssertAuthorizationAsync(Operation.EditServerFolders, CancellationToken.None);

            var entityType = ReportGroupTypeMap.GetSchemaName((ReportGroupType) (byte) type);

            // Removes the category assignment whose key matches the one SetServerFolder builds for
            // the same type and displayKey.
            await _categoryDatabase.ClearCategoryAsync(
                new[] {new CategoryGroupKey(entityType, ReportHelper.CreateKeyHash(displayKey))},
                CancellationToken.None);
        }

        [Authorize]
        [HttpPost("updateServerFolder")]
        public async Task UpdateServerFolder(string displayKey, string newName)
        {
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
                return;

            await _authorizer.AssertAuthorizationAsync(Operation.EditServerFolders, CancellationToken.None);

            var data = await _categoryDatabase.GetAllCategoriesAsync(CancellationToken.None);
            // displayKey is trimmed and matched by name, ignoring case. SingleOrDefault throws if
            // two categories match, and nothing is updated when none does.
            var category = data.SingleOrDefault(a => a.Name.Equals(displayKey.Trim(), StringComparison.OrdinalIgnoreCase));
            if (category != null)
                await _categoryDatabase.UpdateCategoryAsync(category.SetName(newName), CancellationToken.None);
        }

        [Authorize]
        [HttpPost("deleteServerFolder")]
        public async Task DeleteServerFolder(string displayKey)
        {
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
                return;

            await _authorizer.AssertAuthorizationAsync(Operation.EditServerFolders, CancellationToken.None);
            var data = await _categoryDatabase.GetAllCategoriesAsync(CancellationToken.None);
            // Uses the same name lookup as UpdateServerFolder: a missing category is a silent
            // no-op, and a found one is deleted by its id.
            var category = data.SingleOrDefault(a => a.Name.Equals(displayKey.Trim(), StringComparison.OrdinalIgnoreCase));
            if (category != null)
                await _categoryDatabase.DeleteCategoryAsync(category.CategoryId, CancellationToken.None);
        }
    }
}
