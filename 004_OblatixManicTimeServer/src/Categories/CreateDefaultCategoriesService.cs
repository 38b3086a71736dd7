/*
 * Runs once at startup to set up categories. It first asks the saver to write the default
 * categories. If the saver reports that nothing was created, it checks whether custom categories
 * already exist, and if so it turns on the global custom-categories setting through an updater and
 * commits the change. StopAsync has nothing to undo, so it returns a completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Categories
{
    public class CreateDefaultCategoriesService : IStartupService
    {
        private readonly DefaultCategoriesSaver _defaultCategoriesSaver;
        private readonly GlobalAppSettings _globalAppSettings;

        public CreateDefaultCategoriesService(DefaultCategoriesSaver defaultCategoriesSaver, GlobalAppSettings globalAppSettings)
        {
            _defaultCategoriesSaver = defaultCategoriesSaver;
            _globalAppSettings = globalAppSettings;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // If the token is already cancelled, this throws before any category is written.
            cancellationToken.ThrowIfCancellationRequested();
            bool defaultCategoriesCreated = await _defaultCategoriesSaver.CreateDefaultCategories(cancellationToken).ConfigureAwait(false);
            // A true result means the default set was just written, so the custom-category check
            // and the settings change are skipped.
            if (defaultCategoriesCreated) return default;

            // Default categories were not created, determine if custom categories exist and if so enable custom categories.
            bool customCategoriesExist = await _defaultCategoriesSaver.CustomCategoriesExists(cancellationToken).ConfigureAwait(false);
            if (customCategoriesExist)
            {
                // The flag is set and committed inside the using block, so the updater is disposed
                // only after CommitAsync has finished.
                using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
                {
                    updater.SetGeneralCustomCategoriesEnabled(true);
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            return default;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
