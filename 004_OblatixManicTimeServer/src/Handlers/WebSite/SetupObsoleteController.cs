using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Shared.Xml;

namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
    [Route(RouteTemplate)]
    public class SetupObsoleteController : Controller
    {
        private const string RouteTemplate = "ui-api/setup-obsolete";
        /// <summary>
        /// Used both to assert CreateSetup and to test ModifyNotAllowed, which changes what
        /// checkUser returns and whether POST persists anything.
        /// </summary>
        private readonly IAuthorizer _authorizer;
        private readonly GlobalAppSettings _globalAppSettings;


        public SetupObsoleteController(IAuthorizer authorizer, GlobalAppSettings globalAppSettings)
        {
            _authorizer = authorizer;
            _globalAppSettings = globalAppSettings;
        }


        [Authorize]
        [HttpGet("")]
        public async Task<object> Get(CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);


            // When no deployment file is stored, the action returns null instead of the settings.
            var settings = _globalAppSettings.GetSnapshot().GetDeploymentFile();
            if (settings == null)
                return null;

            // Computed settings are applied before conversion with the flag true, whereas both
            // password paths below pass false.
            settings.ToComputedSettings(true);

            return JsonDeploymentFile.CreateManicTimeSettingsFromJson(settings);
        }

        [Authorize]
        [HttpGet("checkUser")]
        public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);
            // A caller that passes the ModifyNotAllowed check gets true without any credential
            // lookup.
            var isAuthorized = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken);
            if (isAuthorized)
                return true;

            try
            {
                if (string.IsNullOrEmpty(clientUsername))
                    return false;

                // The name must have exactly one backslash. For example, "CORP\jdoe" splits into
                // domain "CORP" and user "jdoe", while "jdoe" or "A\B\C" returns false.
                var parts = clientUsername.Split('\\');
                if (parts.Length != 2)
                    return false;

                // With this flag set, the password sent by the client is replaced by the server
                // password held in the stored deployment file.
                if (updateClientPassword)
                {
                    var settings = _globalAppSettings.GetSnapshot().GetDeploymentFile();
                    settings.ToComputedSettings(false);

                    clientPassword = settings?.Server?.Password;
                }

                // The domain part selects the Active Directory context, and the user part and
                // password are checked against it.
                using (var pc = new PrincipalContext(ContextType.Domain, parts[0]))
                {
                    return pc.ValidateCredentials(parts[1], clientPassword);
                }
            }
            catch (Exception exception)
            {
                // Any failure, such as an unreachable domain, is logged and reported as invalid
                // credentials.
                ApplicationLog.WriteError(exception);

                return false;
            }
        }


        [Authorize]
        [HttpPost("")]
        public async Task<object> Post(string licenseType, string licenseName, string licenseKey, string serverUrl, bool publishTagTimeline, bool publishTagTimelineLegacy,
            bool publishComputerUsageTimeline, bool publishApplicationsTimeline, bool publishDocumentsTimeline, bool publishScreenshots, string loadTagsFromServerOption, string publishInterval, bool hideIcon, string password,
            bool allowUserSettingsEdit, bool allowUserOffTheRecord, string dataFolderOption, string dataFolder, bool checkForNewVersion, int awayWhenInactiveFor, bool showAwayView,
            bool enableScreenshots, bool trackPrivateBrowsing, bool trackingScheduleEnabled, string[] trackingScheduleWeekdays, string trackingScheduleFrom, string trackingScheduleTo, string applicationTracking,
            string applicationsList, string webSiteTracking, string webSitesList, string logOnAs, string clientUsername, string clientPassword, bool updateClientPassword, bool updatePassword)
        {
            // The action takes no cancellation token, so authorization and saving both run with
            // CancellationToken.None.
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, CancellationToken.None);

            var settings = new ManicTimeSettings();
            var deploymentFile = new JsonDeploymentFile();

            // A data folder is written only for the "custom" option with a non-empty path,
            // otherwise Paths keeps its default.
            if (dataFolderOption == "custom")
            {
                if (!string.IsNullOrEmpty(dataFolder))
                    deploymentFile.Paths = new PathsSettings { DataDir = dataFolder };
            }

            if (hideIcon)
                deploymentFile.PrivacyAndNotifications.ShowTrayIcon = false;

            // A blank or whitespace-only password leaves Database unset, and the stored value may
            // be copied in during saving.
            if (!string.IsNullOrEmpty(password?.Trim()))
                deploymentFile.Database = new DatabaseSettings { Password = password.Trim() };

            deploymentFile.General.AllowEdit = allowUserSettingsEdit;

            // A full license is written only when both name and key are non-blank, joined by a
            // newline, so "Name" and "KEY" give "Name\nKEY". Any licenseType other than "license"
            // or "trial" leaves License untouched.
            if (licenseType == "license")
            {
                if (!string.IsNullOrEmpty(licenseKey?.Trim()))
                {
                    if (!string.IsNullOrEmpty(licenseName?.Trim()))
                    {
                        deploymentFile.Licensing.License = string.Concat(licenseName.Trim(), "\n", licenseKey.Trim());
                    }
                }
            }
            else if (licenseType == "trial")
                deploymentFile.Licensing.License = "trial";

            settings.Upgrade = new ManicTimeSettingsUpgrade { Check = checkForNewVersion };
            deploymentFile.AutomaticVersionCheck.Enabled = checkForNewVersion;

            // The away notification is turned off whenever the tray icon is hidden, regardless of
            // showAwayView.
            deploymentFile.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;

            deploymentFile.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;
            deploymentFile.Screenshots.EnableScreenshots = enableScreenshots;
            deploymentFile.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;
            deploymentFile.Tracking.AllowOffTheRecord = allowUserOffTheRecord;
            ParseJsonTrackingSchedule(deploymentFile, trackingScheduleEnabled, trackingScheduleWeekdays, trackingScheduleFrom, trackingScheduleTo);

            ParseJsonTrackingLists(deploymentFile, applicationTracking, applicationsList, webSiteTracking, webSitesList);

            // The whole server section, including timelines, interval, tag approval and logon
            // account, is dropped unless a non-blank URL is given.
            if (!string.IsNullOrEmpty(serverUrl?.Trim()))
            {
                var server = new SettingsServer { Url = serverUrl.Trim() };

                var timelines = new List<SettingsServerTimelineDto>();
                // The tags timeline gets Home "server" unless the legacy option is chosen, which
                // leaves Home null like the other timelines.
                if (publishTagTimeline)
                    timelines.Add(new SettingsServerTimelineDto { Home = publishTagTimelineLegacy ? null : "server", SchemaName = "ManicTime/Tags" });
                if (publishComputerUsageTimeline)
                    timelines.Add(new SettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/ComputerUsage" });
                if (publishApplicationsTimeline)
                    timelines.Add(new SettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/Applications" });
                if (publishDocumentsTimeline)
                    timelines.Add(new SettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/Documents" });

                server.Timelines = timelines.ToArray();

                server.PublishScreenshots = publishScreenshots;

                // A non-numeric or missing interval leaves SyncInterval at its default.
                if (int.TryParse(publishInterval, out var syncInterval))
                    server.SyncInterval = syncInterval;

                // "skip" leaves ApproveTagsType unset, and any other option is passed to the
                // mapper.
                if (loadTagsFromServerOption != "skip")
                    server.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);

                if (logOnAs == "custom")
                {
                    if (!string.IsNullOrEmpty(clientUsername?.Trim()))
                    {
                        server.Username = clientUsername.Trim();
                        // The username is trimmed but the password is kept exactly as sent.
                        server.Password = clientPassword;
                    }
                }

                deploymentFile.Server = server;
            }

            // Saving fills in retained passwords before the file is serialized, so the download
            // contains them too.
            var newDeploymentFile = await SaveSetupSettingsJsonAsync(deploymentFile, updatePassword, updateClientPassword, CancellationToken.None);

            // The attachment header makes the browser save the response as ManicTimeSettings.xml
            // instead of displaying it.
            Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeSettings.xml");

            var serializer = new MemoryXmlSerializer<ManicTimeSettings>();
            var serialized = serializer.Serialize(JsonDeploymentFile.CreateManicTimeSettingsFromJson(newDeploymentFile), false, true, true);
            var stream = new MemoryStream(new UTF8Encoding(encoderShouldEmitUTF8Identifier: true).GetBytes(serialized));

            Response.ContentType = MediaTypes.ApplicationXml;

            return stream;
        }

        /// <summary>
        /// Copies passwords from the stored file into the new one, applies computed settings, and
        /// persists the result only when the ModifyNotAllowed check fails. The new file is returned
        /// either way.
        /// </summary>
        private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(JsonDeploymentFile newDeploymentFile, bool updatePassword, bool updateClientPassword, CancellationToken cancellationToken = default)
        {
            var existingDeploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentFile();

            // Computed settings are applied to the stored file first, so the passwords read below
            // come from its computed form.
            if (existingDeploymentFile != null)
                existingDeploymentFile.ToComputedSettings(false);

            if (updateClientPassword)
            {
                if (newDeploymentFile.Server != null)
                {
                    // The stored client password is kept only when the new server section names a
                    // user, otherwise the password is cleared to null.
                    newDeploymentFile.Server.Password = string.IsNullOrEmpty(newDeploymentFile.Server.Username) ? null : existingDeploymentFile?.Server?.Password;
                }
            }

            if (updatePassword)
            {
                // An empty new database password is replaced by the stored one, and a non-empty
                // one wins.
                if (string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
                {
                    newDeploymentFile.Database.Password = existingDeploymentFile?.Database?.Password;
                }
            }

            // Computed settings are applied to the new file after the password merge, so they see
            // the final passwords.
            XmlDeploymentFileExtensions.ToComputedSettings(newDeploymentFile);


            // A caller that passes the ModifyNotAllowed check still receives the generated file,
            // but global settings are not changed.
            var isAuthorized = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken);
            if (!isAuthorized)
            {
                // The updater is disposed after the commit, and nothing is written if the commit
                // is not reached.
                using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
                {
                    updater.SetDeploymentFile(newDeploymentFile);
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            return newDeploymentFile;
        }

        private string[] SplitTrackingList(string text)
        {
            // Null passes through, so the corresponding list property stays null.
            if (text == null) return null;

            // Empty lines are dropped before trimming, so "a.exe\n\n b.exe " yields ["a.exe",
            // "b.exe"].
            return text.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).ToArray();
        }

        private void ParseJsonTrackingSchedule(JsonDeploymentFile deploymentFile, bool trackingScheduleEnabled, string[] trackingScheduleWeekdays, string trackingScheduleFrom, string trackingScheduleTo)
        {
            // No schedule is written unless it is enabled and weekdays are supplied.
            if (!trackingScheduleEnabled || trackingScheduleWeekdays == null)
                return;


            // Parsing throws on null or malformed times, which aborts the whole POST. For example,
            // "9:00" parses as 09:00:00.
            var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
            var trackTo = TimeSpan.Parse(trackingScheduleTo);

            deploymentFile.Tracking.Schedule = new TrackingScheduleDto();
            // Each weekday string is parsed as an integer and gets one range with the same times.
            // With ["1","2"], "9:00" and "17:30", this gives days 1 and 2, each enabled from 09:00
            // to 17:30.
            deploymentFile.Tracking.Schedule.Days = trackingScheduleWeekdays.Select(i => new Day(int.Parse(i), new[] { new TrackingEnabledDto($"{trackFrom:hh\\:mm}", $"{trackTo:hh\\:mm}") })).ToArray();
        }

        private void ParseJsonTrackingLists(JsonDeploymentFile deploymentFile, string appTracking, string appsList, string webTracking, string websList)
        {
            // "all" means no list for that kind, and when both kinds are "all" TrackingLists is
            // left untouched.
            var appsDisabled = appTracking == "all";
            var webDisabled = webTracking == "all";

            if (appsDisabled && webDisabled)
                return;

            // Once created, the lists object always has child processes excluded.
            deploymentFile.Tracking.TrackingLists = new TrackingListsDto
            {
                IncludeChildProcesses = false
            };

            // "only" fills the process whitelist and "except" fills the blacklist. Any other
            // value, including "all", leaves both null.
            if (appTracking == "only")
                deploymentFile.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(appsList);
            else if (appTracking == "except")
                deploymentFile.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(appsList);


            // Websites follow the same rule, so one kind can use a list while the other tracks
            // everything.
            if (webTracking == "only")
                deploymentFile.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(websList);
            else if (webTracking == "except")
                deploymentFile.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(websList);
        }
    }
}
