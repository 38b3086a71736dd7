/*
 * Serves the web UI's general settings under ui-api/generalSettings: display, language, export,
 * work time, default role, password policy and theme. Reads take a snapshot from
 * GlobalAppSettings. Writes open an updater, set values on it and commit. That updater is
 * tenant-scoped when multitenancy is enabled and global otherwise, except for the role and
 * password actions, which always use global scope. Most write actions first return silently when
 * the caller is authorized for ModifyNotAllowed, and then assert their own permission. The two
 * cached GETs answer 304 when If-None-Match equals the ETag they send. PostWorktime rebuilds the
 * per-user custom work time list through ModifyCustomWorkTimes and SetCustomWorkTime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.General;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
    [Route("ui-api/generalSettings")]
    public class GeneralSettingsController : Controller
    {
        /// <summary>
        /// Constructor-injected collaborators; _requestStore supplies the current user and
        /// _globalAppSettings is both the snapshot source and the updater factory.
        /// </summary>
        private readonly IUserDatabase _userDatabase;
        private readonly DefaultCategoriesSaver _defaultCategoriesSaver;
        private readonly IAuthorizer _authorizer;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly RequestStore _requestStore;
        private readonly TranslationCache _translationCache;
        private readonly LanguagesEnumerator _languagesEnumerator;

        public GeneralSettingsController(
            IUserDatabase userDatabase,
            DefaultCategoriesSaver defaultCategoriesSaver,
            IAuthorizer authorizer,
            TimelineServiceHelper timelineServiceHelper,
            IMultitenancySettings multitenancySettings,
            GlobalAppSettings globalAppSettings,
            RequestStore requestStore,
            TranslationCache translationCache,
            LanguagesEnumerator languagesEnumerator)
        {
            _userDatabase = userDatabase;
            _defaultCategoriesSaver = defaultCategoriesSaver;
            _authorizer = authorizer;
            _timelineServiceHelper = timelineServiceHelper;
            _multitenancySettings = multitenancySettings;
            _globalAppSettings = globalAppSettings;
            _requestStore = requestStore;
            _translationCache = translationCache;
            _languagesEnumerator = languagesEnumerator;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public async Task<IActionResult> Get(CancellationToken cancellationToken)
        {
            // Being authorized for the AccessDenied operation means the caller is blocked, so a
            // true result yields 403 before any settings are built.
            var isAccessDenied = await _authorizer.IsAuthorizedAsync(Operation.AccessDenied, CancellationToken.None);
            if (isAccessDenied)
            {
                return new StatusCodeResult(StatusCodes.Status403Forbidden);
            }

            var content = await CreateGeneralSettingsAsync(cancellationToken);
            // The ETag is a hash of the JSON form of the settings, wrapped in double quotes as
            // HTTP requires for entity tags, so any change in the serialized content changes the
            // tag.
            var etag = "\"" + HashHelper.GetHashAsBase64String(content.ToJson()) + "\"";
            Response.Headers.Add(HeaderNames.ETag, etag);
            // Plain string equality with If-None-Match: a header listing several tags or using the
            // weak W/ prefix will not match, and the full body is sent. The ETag header is added
            // in both cases.
            return etag == Request.Headers[HeaderNames.IfNoneMatch]
                       ? new StatusCodeResult(StatusCodes.Status304NotModified)
                       : (IActionResult)new ObjectResult(content);
        }

        /// <summary>
        /// usersTimelineExists is true when at least one timeline is visible to the current user.
        /// The result is shared by Get and GetWorkTime.
        /// </summary>
        private async Task<GeneralSettings> CreateGeneralSettingsAsync(CancellationToken cancellationToken)
        {
            var timelinesVisibleToCurrentUser = await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(cancellationToken);
            var usersTimelineExists = timelinesVisibleToCurrentUser.Any();
            return new GeneralSettings(_globalAppSettings, usersTimelineExists, _requestStore.User, _multitenancySettings);
        }

        [Authorize]
        [HttpGet]
        [Route("getSettingsUIData")]
        public ServerSettingsViewModel GetSettingsUIData()
        {
            // Both values come from one snapshot, so the URL and its editability flag are read
            // consistently.
            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            var model = new ServerSettingsViewModel
            {
                ServerUrl = settingsSnapshot.GetActualServerUrl(),
                IsServerUrlEditable = settingsSnapshot.CanUpdateServerUrl()
            };

            return model;
        }

        [Authorize]
        [HttpGet]
        [Route("getLanguages")]
        public LanguageModel[] GetLanguages()
        {
            return _languagesEnumerator.GetAllLanguages();
        }

        [Authorize]
        [HttpGet]
        [Route("getWorkTime")]
        public async Task<WorkTimeSettingsViewModel> GetWorkTime(CancellationToken cancellationToken)
        {
            // The EditWorktimeSettings permission is required even for reading, because the
            // response lists users and their custom work times.
            await _authorizer.AssertAuthorizationAsync(Operation.EditWorktimeSettings, cancellationToken);
            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            var dayStartShift = settingsSnapshot.GetDayStartShift();

            // With multitenancy only the requesting user is listed; otherwise every user in the
            // database is returned, ordered below by WorkTimeUser.Name.
            var users = _multitenancySettings.Enabled ? new[] { _requestStore.User } : await _userDatabase.GetAllUsersAsync(cancellationToken);

            return new WorkTimeSettingsViewModel
            {
                Settings = await CreateGeneralSettingsAsync(cancellationToken),
                Users = users.Select(a => new WorkTimeUser(a)).OrderBy(a => a.Name).ToArray(),
                ActiveTimeSettings = new WorkTimeActiveTimeSettings(settingsSnapshot.GetWorkTimeActiveTime()),
                CustomWorkTimeSettings = settingsSnapshot.GetWorkTimeCustomWorkTime().Select(a => new WorkTimeCustomWorkTimeSettings(a, dayStartShift)).ToArray()
            };
        }

        /// <summary>
        /// Unlike the other actions this one has no Authorize attribute.
        /// </summary>
        [HttpGet]
        [Route("getTranslation")]
        public async Task<object> GetTranslation(CancellationToken cancellationToken)
        {
            // ForHttp supplies a precomputed ETag and content, so no hash is calculated here,
            // unlike in Get.
            var translation = (await _translationCache.GetTranslationAsync(true, cancellationToken)).ForHttp;
            var ifNoneMatch = HttpContext.Request.Headers[HeaderNames.IfNoneMatch];

            HttpContext.Response.Headers.Add(HeaderNames.ETag, translation.ETag);

            // Same exact-match rule as in Get; the ETag header is sent on both the 304 and the
            // full response.
            if (ifNoneMatch == translation.ETag)
            {
                return new StatusCodeResult(StatusCodes.Status304NotModified);
            }

            return translation.Content;
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        public async Task Post(
            string? serverUrl,
            string language,
            bool sendErrorReports,
            int firstDayOfWeek,
            bool hourFormat24,
            string dateFormat,
            string decimalSeparator,
            bool usersCanRenameTimeline,
            bool usersCanDeleteTimeline,
            bool useDecimalHourFormat,
            bool customCategoriesEnabled,
            string csvDelimiter,
            string exportDateFormat)
        {
            // When the caller is authorized for ModifyNotAllowed, nothing is saved and the request
            // still ends without an error status.
            var isInDemoOnExpiredMode = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);
            if (isInDemoOnExpiredMode)
            {
                return;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditGeneralSettings, CancellationToken.None);

            // Switching custom categories from on to off deletes the custom categories and
            // recreates the defaults. This runs before the updater is opened, separately from the
            // settings commit below.
            if (_globalAppSettings.GetSnapshot().GetGeneralCustomCategoriesEnabled() && !customCategoriesEnabled)
            {
                await _defaultCategoriesSaver.DeleteCustomCategories();
                await _defaultCategoriesSaver.CreateOrUpdateDefaultCategoriesAsync(CancellationToken.None);
            }

            // The using declaration disposes the updater when the method ends, after CommitAsync.
            using var updater = _multitenancySettings.Enabled ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None) : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            updater.SetGeneralCustomCategoriesEnabled(customCategoriesEnabled);

            // When the updater does not allow URL edits, serverUrl is ignored and the device name
            // is left unchanged. Otherwise the device name is derived from the same URL so the two
            // stay consistent.
            if (updater.CanUpdateServerUrl())
            {
                updater.SetServerUrl(serverUrl);
                updater.SetEnvironmentDeviceName(MigrateFromLegacyToGlobalAppSettingsExtensions.GetDeviceNameFromUrl(serverUrl));
            }

            updater.SetDisplayLanguage(language);
            updater.SetDisplayHourFormat(hourFormat24);
            updater.SetDisplayDateFormat(dateFormat);
            // The int is cast straight to DayOfWeek (0 is Sunday through 6 is Saturday); the cast
            // itself does not reject values outside that range.
            updater.SetGeneralFirstDayOfWeek((DayOfWeek)firstDayOfWeek);
            updater.SetDisplayDecimalSeparator(decimalSeparator);
            updater.SetDisplayStatisticsTimeSpanFormat(useDecimalHourFormat);
            updater.SetExportCsvDelimiter(csvDelimiter);

            // Parsing ignores case, so "iso" and "ISO" name the same member; an unrecognised
            // string leaves the stored export format unchanged instead of failing the request.
            if (Enum.TryParse<ExportDateTimeFormat>(exportDateFormat, true, out var exportDateTimeFormat))
            {
                updater.SetExportDateTimeFormat(exportDateTimeFormat);
            }

            await updater.CommitAsync(CancellationToken.None);
        }

        [Authorize]
        [HttpPost]
        [Route("postWorktime")]
        public async Task PostWorktime(
            int shiftDayStart,

            bool requiredPresenceEnabled,
            string requiredPresenceFrom,
            string requiredPresenceTo,

            string expectedUserWorkHours,
            bool expectedUserWorkHoursEnabled,

            int activeTimeSource,
            int activeTagsType,
            string? activeTags,

            string customWorktimeSettingsJson)
        {
            var isInDemoOnExpiredMode = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);
            if (isInDemoOnExpiredMode)
            {
                return;
            }

            // The snapshot is taken before the updater is opened. Its values are kept below for
            // any feature the request disables.
            var snapshot = _globalAppSettings.GetSnapshot();
            await _authorizer.AssertAuthorizationAsync(Operation.EditWorktimeSettings, CancellationToken.None);

            // Each line of activeTags is one tag combination. A null or empty string gives null
            // Tags rather than an empty array.
            var tagCombinations = string.IsNullOrEmpty(activeTags) ? null : activeTags.SplitIntoLines(StringSplitOptions.None);

            // A null JSON string, or the JSON literal null, yields a null array, and
            // ModifyCustomWorkTimes then removes every stored custom entry.
            var userWorkTimeSettings = customWorktimeSettingsJson == null ? null : JsonConvert.DeserializeObject<CustomWorkTimeSettingsDto[]>(customWorktimeSettingsJson);

            var currentRequiredPresenceSettings = snapshot.GetWorkTimeRequiredPresence();
            var currentExpectedWorkHoursSettings = snapshot.GetWorkTimeExpectedWorkHours();
            // Merging happens against the snapshot before the updater exists, and the resulting
            // list is written as a whole below.
            var customWorkTimeSettingsToSave = ModifyCustomWorkTimes(userWorkTimeSettings, snapshot);

            using var updater = _multitenancySettings.Enabled ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false) : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            {
                updater.SetDayStartShift(shiftDayStart);

                updater.SetWorkTimeRequiredPresence(new RequiredPresenceSettings
                {
                    Enabled = requiredPresenceEnabled,
                    StartTimeOfDay = requiredPresenceEnabled ? TimeSpan.Parse(requiredPresenceFrom) : currentRequiredPresenceSettings.StartTimeOfDay,
                    EndTimeOfDay = requiredPresenceEnabled ? TimeSpan.Parse(requiredPresenceTo) : currentRequiredPresenceSettings.EndTimeOfDay
                });

                updater.SetWorkTimeExpectedWorkHours(new ExpectedWorkHoursSettings
                {
                    Enabled = expectedUserWorkHoursEnabled,
                    Hours = expectedUserWorkHoursEnabled ? double.Parse(expectedUserWorkHours, CultureInfo.InvariantCulture) : currentExpectedWorkHoursSettings.Hours
                });

                updater.SetWorkTimeActiveTime(new ServerActiveTimeSettings
                {
                    Tags = tagCombinations?.Where(a => TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(a).All(TagUtil.IsValidTag)).ToArray(),
                    Source = (ActiveTimeSource)activeTimeSource,
                    Type = (ActiveTagsType)activeTagsType
                });

                updater.SetWorkTimeCustomWorkTime(customWorkTimeSettingsToSave);

                await updater.CommitAsync(CancellationToken.None);
            }
        }

        [Authorize]
        [HttpPost]
        [Route("saveDefaultRole")]
        public async Task SaveDefaultRole(int roleId)
        {
            var isInDemoOnExpiredMode = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);
            if (isInDemoOnExpiredMode)
            {
                return;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles, CancellationToken.None);

            // Anonymous roles cannot become the default, and an id not found in ServerRole.All is
            // ignored; in both cases the method returns without saving.
            var isAnonymousRole = new[] { ServerRole.AnonymousAdmin.ServerRoleId, ServerRole.AnonymousRegular.ServerRoleId }.Contains(roleId);
            if (isAnonymousRole || ServerRole.All.All(a => a.ServerRoleId != roleId))
                return;

            // The default role is always written to global scope, even when multitenancy is
            // enabled.
            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            updater.SetPermissionsDefaultServerRoleId(roleId);
            await updater.CommitAsync(CancellationToken.None);
        }

        [Authorize]
        [HttpGet]
        [Route("getPasswordPolicy")]
        public async Task<PasswordPolicyViewModel> GetPasswordPolicy(CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles, cancellationToken);
            // Reading the policy needs EditServerRoles, the same permission SavePasswordPolicy
            // asserts.
            return PasswordPolicyViewModel.CreateFromSettings(_globalAppSettings.GetSnapshot());
        }

        [Authorize]
        [HttpPost]
        [Route("savePasswordPolicy")]
        public async Task SavePasswordPolicy(int minPasswordLength, int minPasswordCharacterGroups)
        {
            var isInDemoOnExpiredMode = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);
            if (isInDemoOnExpiredMode)
            {
                return;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles, CancellationToken.None);

            // Length must lie between 6 and 99 inclusive: 5 and 100 are rejected, 6 and 99
            // accepted. Groups have only an upper bound of 4. A rejected request returns without
            // saving or reporting an error.
            if (minPasswordLength < 6 || minPasswordLength > 99 || minPasswordCharacterGroups > 4)
                return;

            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            updater.SetPasswordPolicyMinLength(minPasswordLength);
            updater.SetPasswordPolicyMinCharacterGroups(minPasswordCharacterGroups);
            await updater.CommitAsync(CancellationToken.None);
        }

        [Authorize]
        [HttpPost]
        [Route("saveTheme")]
        public async Task Save(bool darkTheme)
        {
            // This action has neither the ModifyNotAllowed check nor a permission assertion, and
            // it always uses GetUpdaterAsync regardless of multitenancy.
            using var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
            updater.SetTheme(darkTheme ? Themes.Dark : Themes.Default);
            await updater.CommitAsync(CancellationToken.None);
        }

        /// <summary>
        /// Starts from the stored list, applies each incoming DTO and then drops every stored owner
        /// absent from the request. Example: stored owners 3 and 5 with incoming 5 and 7 updates 5,
        /// adds 7 and removes 3. An empty array leaves no owner to match, so every stored entry is
        /// removed, the same as null.
        /// </summary>
        private List<CustomWorkTimeSettings> ModifyCustomWorkTimes(CustomWorkTimeSettingsDto[]? userWorkTimeSettings, IGlobalAppSettingsSnapshot settingsSnapshot)
        {
            var customWorkTimeSettingsToUpdate = settingsSnapshot.GetWorkTimeCustomWorkTime();

            if (userWorkTimeSettings != null && userWorkTimeSettings.Length > 0)
            {
                userWorkTimeSettings.Each(d => SetCustomWorkTime(d.OwnerId, d.RequiredPresenceType, d.RequiredPresenceFrom, d.RequiredPresenceTo, d.ExpectedUserWorkHours, d.ExpectedUserWorkHoursType, customWorkTimeSettingsToUpdate));
            }

            // The owner-id membership test runs after additions, so entries just added for
            // incoming owners always survive.
            var customWorkTimeSettingsToDelete = customWorkTimeSettingsToUpdate.Where(g => userWorkTimeSettings == null || !userWorkTimeSettings.Select(i => i.OwnerId).Contains(g.OwnerId)).ToArray();
            customWorkTimeSettingsToUpdate.RemoveRange(customWorkTimeSettingsToDelete);
            return customWorkTimeSettingsToUpdate;
        }

        private void SetCustomWorkTime(int ownerId, CustomWorkTimeSettingsType requiredPresenceType, TimeSpan? requiredPresenceFrom, TimeSpan? requiredPresenceTo, double? expectedUserWorkHours, CustomWorkTimeSettingsType expectedUserWorkHoursType, List<CustomWorkTimeSettings> customWorkTimeSettingsToUpdate)
        {
            // SingleOrDefault throws InvalidOperationException if the list already holds two
            // entries for one owner. A duplicate owner in the request finds the entry the earlier
            // DTO added, so the last DTO wins.
            var customWorkTimeSettingsForUser = customWorkTimeSettingsToUpdate.SingleOrDefault(t => t.OwnerId == ownerId) ?? new CustomWorkTimeSettings();
            // Inherit clears the override so the global setting applies. Custom enables it with
            // the given hours. Any other type stores a disabled override with null hours.
            if (expectedUserWorkHoursType != CustomWorkTimeSettingsType.Inherit)
            {
                customWorkTimeSettingsForUser.ExpectedWorkHours = new NullableExpectedWorkHoursSettings
                {
                    Enabled = expectedUserWorkHoursType == CustomWorkTimeSettingsType.Custom,
                    Hours = expectedUserWorkHoursType == CustomWorkTimeSettingsType.Custom ? expectedUserWorkHours : null
                };
            }
            else
            {
                customWorkTimeSettingsForUser.ExpectedWorkHours = null;
            }

            // Same three-way rule as for hours: only Custom keeps the from and to times; any other
            // non-Inherit type disables presence with null times.
            if (requiredPresenceType != CustomWorkTimeSettingsType.Inherit)
            {
                customWorkTimeSettingsForUser.RequiredPresence = new NullableRequiredPresenceSettings
                {
                    Enabled = requiredPresenceType == CustomWorkTimeSettingsType.Custom,
                    StartTimeOfDay = requiredPresenceType == CustomWorkTimeSettingsType.Custom ? requiredPresenceFrom : null,
                    EndTimeOfDay = requiredPresenceType == CustomWorkTimeSettingsType.Custom ? requiredPresenceTo : null
                };
            }
            else
            {
                customWorkTimeSettingsForUser.RequiredPresence = null;
            }

            // A freshly created entry is recognised by a non-positive OwnerId; it gets the
            // requested owner and is appended, while a found entry was already updated in place.
            if (customWorkTimeSettingsForUser.OwnerId <= 0)
            {
                customWorkTimeSettingsForUser.OwnerId = ownerId;
                customWorkTimeSettingsToUpdate.Add(customWorkTimeSettingsForUser);
            }
        }
    }
}
