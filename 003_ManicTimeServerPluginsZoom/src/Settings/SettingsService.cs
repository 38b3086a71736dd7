/*
 * Manages the Zoom plugin's lifecycle on the server: it builds and saves the admin configuration
 * form, creates a user's timeline, starts the OAuth session and handles disconnects and
 * deauthorization. Configuration and per-user timeline keys live in the global app settings, read
 * through snapshots and written through updaters that must be committed. Changing the client id or
 * secret goes through a confirmation step, and after confirmation every user's Zoom timeline and
 * settings are deleted before the new configuration is saved. Timelines are found again either by
 * the key stored in settings or by their source name plus a stored Zoom user id property.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Plugins.Connections.Forms;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;
using ManicTime.Server.Plugins.Zoom.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

namespace ManicTime.Server.Plugins.Zoom.Settings
{
    public class SettingsService
    {
        public static readonly string DeviceId = "0ecb8332-dc51-4742-a842-4816c0cc3f32";
        /// <summary>
        /// Used both as the source of created timelines and to find them in Deauthorize, so
        /// changing it would stop existing timelines from being matched.
        /// </summary>
        public static readonly string TimelineSourceName = "ManicTime/Zoom";
        /// <summary>
        /// ActivityReader uses this as the name of its activity group.
        /// </summary>
        public static readonly string TimelineDeviceName = "Zoom";
        public static readonly string ConfigurationHelpLink = "https://docs.vendor.example/docs/server/administration/configuration/zoom";

        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;
        private readonly TranslationCache _translationCache;
        private readonly ConnectionUrls _connectionUrls;
        private readonly IE _ie;
        private readonly WebHostConfiguration _configuration;
        private readonly AuthenticationSessionService _authenticationSessionService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<SettingsService> _logger;

        public SettingsService(
            GlobalAppSettings globalAppSettings,
            ITimelineService timelineService,
            IUserDatabase userDatabase,
            TranslationCache translationCache,
            ConnectionUrls connectionUrls,
            IE ie,
            WebHostConfiguration configuration,
            AuthenticationSessionService authenticationSessionService,
            IHttpContextAccessor httpContextAccessor,
            ILogger<SettingsService> logger
        )
        {
            _globalAppSettings = globalAppSettings;
            _timelineService = timelineService;
            _userDatabase = userDatabase;
            _translationCache = translationCache;
            _connectionUrls = connectionUrls;
            _ie = ie;
            _configuration = configuration;
            _authenticationSessionService = authenticationSessionService;
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
        }

        public async Task<ConnectionForm> GetConfigurationFormAsync()
        {
            // The HttpContext is required because the redirect URIs shown to the admin are derived
            // from the current request.
            if (_httpContextAccessor.HttpContext == null) throw new InvalidOperationException("HttpContext not set");

            var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
            // Null when nothing has been saved yet, in which case the id and secret fields start
            // empty.
            var configuration = _globalAppSettings.GetSnapshot().GetZoomConfiguration(_ie);
            var form = new ConnectionForm(
                translation.Mapper.GetValueOrDefault("zoom.configurationTitle"),
                ConfigurationHelpLink,
                new[]
                {
                    new ConnectionTextField("clientId", translation.Mapper.GetValueOrDefault("zoom.clientId"), null,
                        null, configuration?.ClientId),
                    new ConnectionTextField("clientSecret", translation.Mapper.GetValueOrDefault("zoom.clientSecret"),
                        null, null, configuration?.ClientSecret),
                    new ConnectionLabelsField("redirectUris",
                        translation.Mapper.GetValueOrDefault("zoom.redirectUris"),
                        null,
                        null,
                        _httpContextAccessor.HttpContext.Request
                            .GetPossibleUrls(_configuration, _connectionUrls.RedirectUriEndpoint()),
                        translation.Mapper.GetValueOrDefault("zoom.redirectUrisHelp")
                    )
                },
                new[]
                {
                    new ConnectionAction(translation.Mapper.GetValueOrDefault("zoom.testConnection"),
                        _connectionUrls.ApiAction("testconnection"), ConnectionActionType.Form),
                    new ConnectionAction(translation.Mapper.GetValueOrDefault("save"),
                        _connectionUrls.ApiAction("configure"), ConnectionActionType.Form),
                    new ConnectionAction(translation.Mapper.GetValueOrDefault("cancel"),
                        ConnectionUrls.ConnectionsConfiguration, ConnectionActionType.SaveToPlugin)
                }
            );

            return form;
        }

        public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration)
        {
            // A save is compared against the stored configuration. A first save, or one that keeps
            // the same id and secret, is written at once.
            var previousConfiguration =
                _globalAppSettings.GetSnapshot(ignoreCache: false).GetZoomConfiguration(_ie);
            if (previousConfiguration != null)
            {
                // When either credential differs, nothing is saved yet. The admin is sent to the
                // edit flow with a confirmation message, and the edit flow deletes all users'
                // data.
                if (previousConfiguration.ClientSecret != configuration.ClientSecret ||
                    previousConfiguration.ClientId != configuration.ClientId)
                {
                    var translation = await _translationCache.GetTranslationAsync().ConfigureAwait(false);
                    // Falls back to a built-in message when the translation has no entry for the
                    // key.
                    var message = translation.Mapper.GetValueOrDefault("zoom.saveConfigurationWarning") ??
                                  "Client Id and/or Client secret changed. All user data will be deleted. Are you sure?";

                    return new ConnectionAction("from save to edit",
                        _connectionUrls.EditConfiguration(),
                        ConnectionActionType.ConfirmationNeeded, message);
                }
            }

            await SaveConfiguration(configuration).ConfigureAwait(false);
            return new ConnectionAction("from save", ConnectionUrls.ConnectionsConfiguration,
                ConnectionActionType.SaveToPlugin);
        }

        public async Task<ConnectionAction> DisconnectUserAsync()
        {
            // The key is read from the default settings snapshot before anything is deleted, so
            // the timeline can still be located.
            var timelineKey = _globalAppSettings.GetSnapshot().GetZoomTimelineKey();
            await _timelineService
                .DeleteTimelineAsync(timelineKey, "User removed Zoom plugin", null, CancellationToken.None)
                .ConfigureAwait(false);

            // After the timeline is gone, the Zoom settings in the updater's scope are deleted and
            // committed.
            using var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
            updater.DeleteZoom();
            await updater.CommitAsync().ConfigureAwait(false);

            return new ConnectionAction(null, null, ConnectionActionType.Disconnect);
        }

        /// <summary>
        /// Reached after the admin confirms a credential change. User data is removed before the
        /// new configuration is stored, so no timeline tied to the old credentials remains.
        /// </summary>
        public async Task<ConnectionAction> EditConfigurationFormAsync(Configuration configuration,
            CancellationToken cancellationToken)
        {
            await RemovePluginUsersData(cancellationToken).ConfigureAwait(false);

            await SaveConfiguration(configuration).ConfigureAwait(false);
            return new ConnectionAction("edit config", ConnectionUrls.ConnectionsConfiguration,
                ConnectionActionType.SaveToPlugin);
        }

        /// <summary>
        /// Unlike DisconnectUserAsync, this wipes every user's Zoom timeline and settings and also
        /// the global configuration.
        /// </summary>
        public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(
            CancellationToken cancellationToken)
        {
            await RemovePluginUsersData(cancellationToken).ConfigureAwait(false);
            await RemoveConfiguration().ConfigureAwait(false);
            return new ConnectionAction("remove all", null, ConnectionActionType.Disconnect);
        }

        /// <summary>
        /// Goes through every server user and reads each one's settings in that user's own scope.
        /// Users with no stored timeline key are skipped.
        /// </summary>
        private async Task RemovePluginUsersData(CancellationToken cancellationToken)
        {
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

            foreach (var serverUser in users)
            {
                var userSettingsSource = new SettingsScope("User", $"{serverUser.UserId}");
                var snapshot = _globalAppSettings.GetSnapshot(new[] { userSettingsSource });

                var timelineKey = snapshot.GetZoomTimelineKey();

                if (timelineKey != null)
                {
                    await RemoveTimelineAndSpecificUserData(timelineKey, $"{serverUser.UserId}").ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Deletes the timeline first, then clears the Zoom settings in the given user's scope and
        /// commits them.
        /// </summary>
        private async Task RemoveTimelineAndSpecificUserData(string timelineKey, string userId)
        {
            await _timelineService
                .DeleteTimelineAsync(timelineKey, "Admin removed Zoom plugin", null, CancellationToken.None)
                .ConfigureAwait(false);

            using var updater = await _globalAppSettings.GetUpdaterAsync(
                new[] { new SettingsScope("User", userId) }, null, CancellationToken.None);
            updater.DeleteZoom();
            await updater.CommitAsync().ConfigureAwait(false);
        }

        public async Task CreateTimelineAsync(
            ServerUser user,
            SystemEnvironment homeEnvironment,
            string zoomUserId,
            CancellationToken cancellationToken
        )
        {
            // A new GUID becomes the timeline key, and it is stored in settings after creation so
            // later disconnects can find it.
            var timelineKey = Guid.NewGuid().ToString();

            var externalSource = new TimelineSource(TimelineSourceName);

            var createTimeline = CreateTimeline.External(
                timelineKey,
                null,
                homeEnvironment,
                ownerId: user.UserId,
                null,
                ChangeLogSchemas.Group.CreateInherited(TimelineSourceName, new Version(1, 0, 0, 0)),
                zoomUserId == null ? null : new[] { TimelineProperty.Create("userId", zoomUserId, null, true) },
                SystemEnvironment.CreateCurrent(
                    SystemInfo.Current,
                    _globalAppSettings.GetSnapshot().GetEnvironment()),
                externalSource
            );
            var timeline = await _timelineService.CreateTimelineAsync(createTimeline, cancellationToken)
                .ConfigureAwait(false);

            // The key is saved through the default-scope updater after the timeline service has
            // created the timeline.
            using var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
            updater.SetZoomTimelineKey(timeline.TimelineKey);
            await updater.CommitAsync();
        }

        public ConnectionAction GetOAuthUriAction()
        {
            // Wraps the session URI in a SaveToPlugin action so the client navigates to it.
            return new ConnectionAction("OAuthUri", GetOAuthUri(), ConnectionActionType.SaveToPlugin);
        }

        public string GetOAuthUri()
        {
            if (_httpContextAccessor.HttpContext == null) throw new InvalidOperationException("HttpContext not set");

            var configuration = _globalAppSettings.GetSnapshot().GetZoomConfiguration(_ie);

            // The client id and secret must both be saved; otherwise an ArgumentException is
            // thrown before any session starts.
            if (configuration?.ClientId == null ||
                configuration.ClientSecret == null)
            {
                throw new ArgumentException("Configuration for Zoom not set");
            }

            return _authenticationSessionService.StartSession(new AuthenticationSession(
                new Configuration(
                    clientId: configuration.ClientId,
                    clientSecret: configuration.ClientSecret,
                    redirectUri: configuration.RedirectUri ??
                                 _httpContextAccessor.HttpContext.Request.GetAbsoluteUrl(_connectionUrls
                                     .RedirectUriEndpoint())
                ), false));
        }

        private async Task SaveConfiguration(Configuration configuration)
        {
            // Writes go to the global scope, so the configuration applies to all users.
            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
            updater.SetZoomConfiguration(configuration, _ie);
            await updater.CommitAsync().ConfigureAwait(false);
        }

        private async Task RemoveConfiguration()
        {
            using var globalUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
            globalUpdater.DeleteZoom();
            await globalUpdater.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns false only when the verification token is missing or does not match. Otherwise
        /// it returns true, whether or not a matching timeline was found.
        /// </summary>
        public async Task<bool> Deauthorize(DeauthorizationContent content,
            string verificationToken,
            CancellationToken cancellationToken)
        {
            _logger.LogInformation("Received zom deauthorize event for user " + content?.Payload?.UserId);
            
            var configured = _globalAppSettings.GetSnapshot().GetZoomVerificationToken();
            
            // Comparison is ordinal and case-insensitive. If no token is configured, Equals
            // against null is false, so every request is rejected.
            if (verificationToken==null || !verificationToken.Equals(configured, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("Invalid verification token");
                return false;
            }
            
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            // Matches the first timeline from this plugin's source that has any property whose
            // value equals the payload's Zoom user id, as stored by CreateTimelineAsync.
            var timeline = timelines.FirstOrDefault(x => x.Source?.Name == TimelineSourceName && x.Properties.Values.Any(y => y.Value == content?.Payload?.UserId));
            if (timeline == null)
            {
                _logger.LogInformation("Zoom timeline not found");
            }
            else
            {
                // The owner id selects the user scope whose Zoom settings are cleared along with
                // the timeline.
                await RemoveTimelineAndSpecificUserData(timeline.TimelineKey, timeline.OwnerId.ToString()).ConfigureAwait(false);
                _logger.LogInformation("Zoom disconnected");
            }

            return true;
        }
    }
}
