/*
 * Web UI endpoints that read and save the global screenshot settings. Both actions assert the
 * EditScreenshotsSettings operation. Saving first returns silently when the user is authorized for
 * ModifyNotAllowed. Under OpenIdConnect authentication only the blur flag is returned and saved,
 * and the updater scope depends on multitenancy. Otherwise the enabled flag, directory and day
 * limit are also handled in the global scope. Each save gets an updater, sets its values, commits,
 * and disposes it at the end of the block.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Screenshots
{
    [Route("ui-api/screenshotsSettings")]
    [Authorize]
    public class ScreenshotsSettingsController : Controller
    {
        private readonly IAuthorizer _authorizer;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IMultitenancySettings _multitenancySettings;

        public ScreenshotsSettingsController(
            IAuthorizer authorizer,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            GlobalAppSettings globalAppSettings,
            IMultitenancySettings multitenancySettings)
        {
            _authorizer = authorizer;
            _appSettingsSnapshot = appSettingsSnapshot;
            _globalAppSettings = globalAppSettings;
            _multitenancySettings = multitenancySettings;
        }

        [HttpGet]
        [Route("")]
        public async Task<ScreenshotsSettingsViewModel> GetScreenshotsSettings(CancellationToken cancellationToken)
        {
            // Takes a new snapshot from GlobalAppSettings instead of the injected snapshot; the
            // authorization check comes after this but before any screenshot value is read.
            var settingsSnapshot = _globalAppSettings.GetSnapshot(null, false);
            await _authorizer.AssertAuthorizationAsync(Operation.EditScreenshotsSettings, CancellationToken.None);
            var screenshotsSettings = settingsSnapshot.GetScreenshotsSettings();
            // Under OpenIdConnect the response leaves KeepDays and Dir unset, so they are
            // serialised as null.
            if (settingsSnapshot.AuthenticationType() == "OpenIdConnect")
            {
                return new ScreenshotsSettingsViewModel()
                {
                    Enabled = screenshotsSettings.Enabled,
                    Blur = settingsSnapshot.GetScreenshotsBlur()
                };
            }

            return new ScreenshotsSettingsViewModel()
            {
                Enabled = screenshotsSettings.Enabled,
                Blur = settingsSnapshot.GetScreenshotsBlur(),
                KeepDays = screenshotsSettings.KeepDays,
                Dir = screenshotsSettings.Dir,
            };
        }

        [HttpPost]
        [Route("")]
        public async Task SaveScreenshotsSettings(
            bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue, bool blurSelected)
        {
            // Checked before the edit assertion: a user authorized for ModifyNotAllowed gets an
            // empty success, and nothing is written.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            {
                return;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditScreenshotsSettings, CancellationToken.None);

            // This branch reads the injected snapshot, whereas the GET action takes a new one.
            if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {
                // Enabling replaces the whole settings object. With isPathDefault the directory is
                // stored as null, so (true, "D:\shots", true, 30, false) stores a null directory,
                // a 30-day limit and no blur.
                if (screenshotsEnabled)
                {
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                    updater.SetScreenshotsSettings(new ScreenshotsSettings(
                        screenshotsEnabled,
                        isPathDefault ? null : path,
                        null,
                        daysLimitValue,
                        true));
                    updater.SetScreenshotsBlur(blurSelected);
                    await updater.CommitAsync(CancellationToken.None);
                }
                else
                {
                    // Disabling calls only SetScreenshotsEnabled; the request's path, day limit
                    // and blur values are ignored.
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                    updater.SetScreenshotsEnabled(screenshotsEnabled);
                    await updater.CommitAsync(CancellationToken.None);
                }
            }
            else
            {
                using IGlobalAppSettingsUpdater updater =
                    _multitenancySettings.Enabled
                        ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                        : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                // Under OpenIdConnect only blur is saved. With multitenancy enabled the updater
                // comes from GetUpdaterAsync rather than from the global scope.
                updater.SetScreenshotsBlur(blurSelected);
                await updater.CommitAsync(CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Response shape; Dir and KeepDays stay null when the GET action takes its OpenIdConnect
    /// branch.
    /// </summary>
    public class ScreenshotsSettingsViewModel
    {
        public bool Enabled { get; set; }

        public string Dir { get; set; }

        public int? KeepDays { get; set; }

        public bool Blur { get; set; }
    }
}
