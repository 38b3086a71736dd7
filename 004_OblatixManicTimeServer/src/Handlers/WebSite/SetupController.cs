/*
 * Serves the setup screen's API under ui-api/setup. It can read the stored deployment settings,
 * check a tracker client's credentials, or build a new deployment settings file. Every action
 * first asserts the CreateSetup operation through the authorizer. Callers who are also authorized
 * for ModifyNotAllowed get a credential check that reports success without checking, and their
 * posted settings are not saved. Credentials are checked against the user database when the
 * authentication type is "ManicTime", and against a Windows domain otherwise.
 */
#nullable enable
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Setup;
using Oblatix.ManicTime.Server.Controllers.WebSite.Setup;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizer _authorizer;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;

        public SetupController(
            IAuthorizer authorizer,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase)
        {
            _authorizer = authorizer;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
        }

        [HttpGet]
        [Route("")]
        [Authorize]
        public async Task<object> Get(CancellationToken cancellationToken)
        {
            // Authorization is asserted before any settings are read.
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

            var dto = _globalAppSettings.GetSnapshot().GetDeploymentContent()!;
            // Migration here is run with true, unlike the false passed in the other two actions.
            dto.EnsureMigrated(true);
            return dto;
        }

        [HttpGet]
        [Route("checkUser")]
        [Authorize]
        public async Task<object> CheckUser(
            string? clientUsername,
            string? clientPassword,
            bool updateClientPassword,
            CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);
            // Such callers get Success without any credential check, matching Post, which skips
            // saving for them.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
                return ClientValidStatus.Success;

            try
            {
                // A null or empty username is Invalid in both authentication modes.
                if (string.IsNullOrEmpty(clientUsername))
                    return ClientValidStatus.Invalid;

                var globalSettings = _globalAppSettings.GetSnapshot();
                if (globalSettings.AuthenticationType() == "ManicTime")
                {
                    // The key is lower-cased, so "Alice" and "alice" look up the same user.
                    var clientKey = clientUsername.ToLower();
                    var users = await _userDatabase.GetAsync(
                        UserDatabaseQuery.AllNotMarkedAsDeleted
                            .WithUserTypeAndKey("ManicTime", clientKey),
                        cancellationToken);
                    // No undeleted user gives Invalid, while users that exist but all carry a
                    // LockSecret give Locked. If more than one unlocked user matches,
                    // SingleOrDefault throws and the catch below returns Invalid.
                    if (users.Length == 0)
                        return ClientValidStatus.Invalid;

                    var serverUser = users
                        .SingleOrDefault(a => a.LockSecret == null);

                    return serverUser == null ? ClientValidStatus.Locked : ClientValidStatus.Success;
                }
                else
                {
                    var parts = clientUsername.Split('\\');
                    if (parts.Length != 2)
                        return ClientValidStatus.Invalid;

                    // When the password is not being updated, the submitted password is ignored
                    // and the one already stored in the deployment file is validated instead.
                    if (!updateClientPassword)
                    {
                        var deploymentFile = globalSettings.GetDeploymentFile();
                        deploymentFile.EnsureMigrated(false);
                        clientPassword = deploymentFile?.Server?.Password;
                    }

                    // parts[0] names the domain to contact and parts[1] is the account validated
                    // there.
                    using var context = new PrincipalContext(ContextType.Domain, parts[0]);
                    return context.ValidateCredentials(parts[1], clientPassword) ? ClientValidStatus.Success : ClientValidStatus.Invalid;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a directory error, is logged and reported as Invalid rather
                // than passed to the caller.
                ApplicationLog.WriteError(ex);
                return ClientValidStatus.Invalid;
            }
        }

        [HttpPost]
        [Route("")]
        [Authorize]
        public async Task<object> Post(
            [FromForm] SetupPostViewModel model,
            CancellationToken cancellationToken)
        {
            // This action passes CancellationToken.None to the authorizer, the user lookup and the
            // settings update, so the request's token does not cancel them.
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, CancellationToken.None);

            // The file is built from scratch, so only the sections set below appear in it.
            var fileModel = new DeploymentFileDto();
            // The data folder is used only when the option is "custom" and a folder was given;
            // otherwise Paths stays unset.
            if (model.DataFolderOption == "custom")
            {
                if (!string.IsNullOrEmpty(model.DataFolder))
                {
                    fileModel.Paths = new ClientSettingsPathsDto
                    {
                        DataDir = model.DataFolder
                    };
                }
            }

            // The server section is written only for a non-blank URL, and the trimmed URL is
            // stored.
            if (!string.IsNullOrEmpty(model.ServerUrl?.Trim()))
            {
                var newServerSettings = new ClientSettingsServerDto()
                {
                    Url = model.ServerUrl.Trim()
                };

                if (_globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime")
                {
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        newServerSettings.Username = model.ClientUsername.Trim();
                        var users = await _userDatabase.GetAsync(
                            UserDatabaseQuery.AllNotMarkedAsDeleted
                                .WithUserTypeAndKey("ManicTime", model.ClientUsername.ToLower()),
                            CancellationToken.None);
                        var user = users
                            .SingleOrDefault(a => a.LockSecret == null);
                        // The access token is taken from the single unlocked user and decoded from
                        // Base64; with no such user it stays null.
                        newServerSettings.AccessToken = user?.Token.FromBase64();
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        newServerSettings.Username = model.ClientUsername.Trim();
                        if (!string.IsNullOrEmpty(newServerSettings.Username))
                        {
                            // The password is either the one just submitted or the one carried
                            // over from the stored deployment content.
                            if (model.UpdateClientPassword)
                            {
                                newServerSettings.Password = model.ClientPassword;
                            }
                            else
                            {
                                var sourceDeploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                                sourceDeploymentFile.EnsureMigrated(false);
                                newServerSettings.Password = sourceDeploymentFile?.Server?.Password;
                            }
                        }
                        else
                        {
                            newServerSettings.Password = null;
                        }
                    }
                }

                fileModel.Server = newServerSettings;
            }

            DeploymentFileHelper.EnsureMigrated(fileModel);

            fileModel._override = "forbid";

            // Callers with ModifyNotAllowed still receive the generated file, but it is not stored
            // as the global deployment content.
            if (!await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
            {
                // The new content is set on a global-scope updater and committed before the
                // updater is disposed at the end of this block.
                using var appSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                appSettingsUpdater.SetDeploymentContent(fileModel);
                await appSettingsUpdater.CommitAsync(CancellationToken.None);
            }

            Response.ContentType = MediaTypes.ApplicationJson;
            // This header makes the browser save the response as ManicTimeTrackerSettings.json
            // instead of displaying it.
            Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
            // Because null values are ignored, sections that were never set, such as Paths or
            // Server, are left out of the JSON. Property names are written in camel case and the
            // output is indented.
            return Json(
                fileModel,
                new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                });
        }
    }
}
