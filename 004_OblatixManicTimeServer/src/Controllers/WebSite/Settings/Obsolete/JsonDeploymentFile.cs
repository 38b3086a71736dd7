/*
 * Gives the shape of the legacy JSON deployment file, with one property per section, and converts
 * it into ManicTimeSettings. The constructor creates every section except Paths and Server, so the
 * converter dereferences the other sections directly and uses ?. only on those two.
 * CreateManicTimeSettingsFromJson sets an optional block only when its source value is present.
 * Nullable flags pass into UserSettings unchanged, and the server section goes to SettingsServer
 * for its own tag and timeline mapping.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class JsonDeploymentFile
    {
        public LicensingSettings Licensing { get; set; }

        public PathsSettings Paths { get; set; }

        public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; }

        public GeneralSettingses General { get; set; }

        public ScreenshotsSettingses Screenshots { get; set; }

        public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; }

        public TrackingSettings Tracking { get; set; }

        public DatabaseSettings Database { get; set; }

        public SettingsServer Server { get; set; }

        /// <summary>
        /// Paths and Server are deliberately left null; a JSON file without them still converts,
        /// with those parts skipped or mapped to null.
        /// </summary>
        public JsonDeploymentFile()
        {
            Licensing = new LicensingSettings();
            Database = new DatabaseSettings();
            AutomaticVersionCheck = new AutomaticVersionCheckSettings();
            General = new GeneralSettingses();
            Screenshots = new ScreenshotsSettingses();
            PrivacyAndNotifications = new PrivacyAndNotificationsSettings();
            Tracking = new TrackingSettings();
        }

        public static ManicTimeSettings CreateManicTimeSettingsFromJson(JsonDeploymentFile jsonSettings)
        {
            var settings = new ManicTimeSettings();
            if (!string.IsNullOrEmpty(jsonSettings.Paths?.DataDir))
            {
                settings.DataDirectory = new ManicTimeSettingsDataDirectory() {Path = jsonSettings.Paths.DataDir};
            }

            // GetValueOrDefault(true) means that both null and true leave TrayIcon unset; only an
            // explicit false writes Show = false.
            if (!jsonSettings.PrivacyAndNotifications.ShowTrayIcon.GetValueOrDefault(true))
            {
                settings.TrayIcon = new ManicTimeSettingsTrayIcon() {Show = false};
            }

            if (!string.IsNullOrEmpty(jsonSettings.Database?.Password))
            {
                settings.Password = new ManicTimeSettingsValue() {Value = jsonSettings.Database.Password};
            }

            // Any non-null interval, including 0 or 60, becomes the publish interval as is.
            if (jsonSettings.Server?.SyncInterval != null)
            {
                settings.TimelinePublisher = new ManicTimeSettingsTimelinePublisher()
                    {PublishInterval = jsonSettings.Server?.SyncInterval};
            }

            // UserSettings is always created, and unset nullable flags stay null; the schedule
            // alone goes through the legacy schedule conversion.
            settings.UserSettings = new UserSettingsDto()
            {
                AllowEdit = jsonSettings.General.AllowEdit,
                AllowOffTheRecord = jsonSettings.Tracking.AllowOffTheRecord,
                AwayWhenInactiveFor = jsonSettings.Tracking.AwayWhenInactiveFor,
                ComingFromAwayNotification = jsonSettings.PrivacyAndNotifications.ComingFromAwayNotification,
                EnableScreenshots = jsonSettings.Screenshots.EnableScreenshots,
                TrackPrivateBrowsing = jsonSettings.Tracking.TrackPrivateBrowsing,
                TrackingLists = jsonSettings.Tracking.TrackingLists,
                TrackingSchedule = LegacyTrackingScheduleDto.ToLegacyTrackingSchedule(jsonSettings.Tracking.Schedule)
            };

            if (!string.IsNullOrEmpty(jsonSettings.Licensing.License))
            {
                settings.License = new ManicTimeSettingsValue() {Value = jsonSettings.Licensing.License};
            }

            // Upgrade is always written, even when Enabled is null, so Check may be null.
            settings.Upgrade = new ManicTimeSettingsUpgrade() {Check = jsonSettings.AutomaticVersionCheck.Enabled};
            // Servers always has exactly one element, and that element is null when the file has
            // no Server section.
            settings.Servers = new[] {SettingsServer.CreateManicTimeSettingsServerFromJsonServer(jsonSettings.Server)};
            return settings;
        }
    }
}
