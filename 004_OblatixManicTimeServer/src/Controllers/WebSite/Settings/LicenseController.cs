/*
 * Serves the ui-api/license endpoints that read, check and save the server license kept in the
 * global client settings. A stored license is either the word "trial" or a name and key joined by
 * a newline. Get splits a stored name and key apart and calls Check to add the upgrade expiry date
 * and quantity. Post builds that string from the posted fields, writes it under "licensing" and
 * commits it. Each action first asks the authorizer about EditSettings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SpaServices.AngularCli;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly IInfralutionLicenseProvider _infralutionLicenseProvider;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IAuthorizer _authorizer;

        public LicenseController(IServiceProvider serviceProvider, GlobalAppSettings globalAppSettings, IAuthorizer authorizer)
        {
            _infralutionLicenseProvider = serviceProvider.GetService<IInfralutionLicenseProvider>();
            _authorizer = authorizer;
            _globalAppSettings = globalAppSettings;
        }

        [Authorize]
        [HttpGet()]
        public async Task<LicenseViewModel> Get(CancellationToken cancellationToken)
        {
            // An unauthorized caller gets null, so the response carries no license data rather
            // than an error.
            if (!await _authorizer.IsAuthorizedAsync(Operation.EditSettings, cancellationToken))
                return null;

            var settings = _globalAppSettings.GetSnapshot().GetClientSettings().DeserializeGlobal().Licensing;

            // A null settings object gives null here and falls through to the blank-license branch
            // below. For example, "Acme\nK1" gives the name "Acme" and the key "K1".
            if (settings?.License != "trial"
                && !string.IsNullOrWhiteSpace(settings?.License))
            {
                LicenseViewModel result = new LicenseViewModel()
                {
                    LicenseType = "license",
                    LicenseName = settings.License.Split('\n')[0],
                    LicenseKey = settings.License.Split('\n')[1],
                };

                // Check is called as a plain method, so its authorization runs again and the name
                // and key are trimmed before validation.
                LicenseCheckResult resultCheck = await Check(settings.License.Split('\n')[0], settings.License.Split('\n')[1], cancellationToken);

                // If the check fails, the name and key are still returned, but without the expiry
                // date and quantity.
                if (string.IsNullOrEmpty(resultCheck.ErrorMessage))
                {
                    result.FreeUpgradeExpirationDate = resultCheck.FreeUpgradeExpirationDate;
                    result.Quantity = resultCheck.Quantity;
                }

                return result;
            }

            // Only a blank license or "trial" reaches this point, so a blank license means no
            // license at all.
            if (string.IsNullOrWhiteSpace(settings?.License))
            {
                return null;
            }

            return new LicenseViewModel()
            {
                LicenseType = "trial",
            };
        }

        [Authorize]
        [HttpGet()]
        [Route("check")]
        public async Task<LicenseCheckResult> Check(string licenseName, string licenseKey, CancellationToken cancellationToken)
        {
            if (!await _authorizer.IsAuthorizedAsync(Operation.EditSettings, cancellationToken))
                return LicenseCheckResult.Null;

            // Trimming matches Post, which also stores trimmed values, so pasted text with spaces
            // around it validates the same way.
            var result = _infralutionLicenseProvider.CheckLicense(licenseName?.Trim(), licenseKey?.Trim());

            // Every provider failure maps to the same InvalidLicenseKey result.
            return result.Success
                ? new LicenseCheckResult(null, result.FreeUpgradeExpirationDate, result.Quantity)
                : LicenseCheckResult.InvalidLicenseKey;
        }

        [Authorize]
        [HttpPost()]
        public async Task Post([FromBody] LicensePostViewModel licenseViewModel, CancellationToken cancellationToken)
        {
            // Being authorized for ModifyNotAllowed means changes are forbidden, so it returns
            // without saving.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
                return;

            try
            {
                // CancellationToken.None here and below keeps the request's token from cancelling
                // the save partway through.
                await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, CancellationToken.None);
                // Any other type, or "license" with a blank name or key, stores the empty string,
                // which Get then reports as no license.
                string licenseString = "";
                if (licenseViewModel.LicenseType == "license")
                {
                    if (!string.IsNullOrEmpty(licenseViewModel.LicenseKey?.Trim())
                        && !string.IsNullOrEmpty(licenseViewModel.LicenseName?.Trim()))
                    {
                        // For example, " Acme " and " K1 " are stored as "Acme\nK1", the format
                        // Get splits.
                        licenseString = licenseViewModel.LicenseName.Trim() + "\n" + licenseViewModel.LicenseKey.Trim();
                    }
                }
                else if (licenseViewModel.LicenseType == "trial")
                {
                    licenseString = "trial";
                }

                var licenseSettings = new ClientSettingsLicensingDto()
                {
                    License = licenseString
                };

                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                var clientSettings = GlobalAppSettingsExtensions.GetClientSettings(updater);
                // The with expression copies the client settings and replaces only Global, in
                // which the "licensing" entry is set to the new DTO and serialized again.
                GlobalAppSettingsExtensions.SetClientSettings(updater,
                    clientSettings with
                    {
                        Global = new DynamicSettings(clientSettings.Global)
                            .Update("licensing", licenseSettings).Serialize()
                    });

                // Nothing is persisted until this commit; the using disposes the updater
                // afterward.
                await updater.CommitAsync(CancellationToken.None);
            }
            catch (Exception)
            {
            }
        }
    }
}
