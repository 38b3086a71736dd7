using System.Xml.Serialization;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;
using Oblatix.ManicTime.Shared.UserSettings.Dto;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    /// <summary>The desktop client's settings; a null value leaves the client's own.</summary>
    public class ClientSettingsDto
    {
        public ClientSettingsGeneralDto General { get; set; }
        public ClientSettingsLicensingDto Licensing { get; set; }
        public ClientSettingsPathsDto Paths { get; set; }
        public ClientSettingsPrivacyAndNotificationsDto PrivacyAndNotifications { get; set; }
        public ClientSettingsScheduledBackupDto ScheduledBackup { get; set; }
        public ClientSettingsScreenshotsDto Screenshots { get; set; }
        public ClientSettingsServerDto Server { get; set; }
        public ClientSettingsTaggingDto Tagging { get; set; }
        public ClientSettingsTrackingDto Tracking { get; set; }
        public ClientSettingsAutomaticVersionCheckDto AutomaticVersionCheck { get; set; }
        public ClientSettingsConnectionDto Connection { get; set; }
        public ClientSettingsDatabaseDto Database { get; set; }
        public ClientSettingsDayViewDto DayView { get; set; }
        public ClientSettingsDisplayDto Display { get; set; }

        /// <summary>Nothing set: each client keeps its own settings.</summary>
        public static ClientSettingsDto CreateDefaultGlobal() => new();

        public static ClientSettingsDto CreateDefaultEveryone() => new();

        /// <summary>
        /// The deployment file of a legacy server's setup, which was the clients' settings file (ManicTimeSettings.xml);
        /// null without one. The reverse of <see cref="JsonDeploymentFile.CreateManicTimeSettingsFromJson"/>, less the tracking schedule.
        /// </summary>
        public static JsonDeploymentFile FromXmlDeploymentFile(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return null;
            }
            var settings = (ManicTimeSettings)new XmlSerializer(typeof(ManicTimeSettings)).Deserialize(new StringReader(xml))!;
            var user = settings.UserSettings ?? new UserSettingsDto();
            var file = new JsonDeploymentFile
            {
                Paths = new PathsSettings { DataDir = settings.DataDirectory?.Path },
                Server = settings.Servers?.Length > 0 ? SettingsServer.CreateServerDtoFromLegacy(settings.Servers[0], settings.TimelinePublisher?.PublishInterval) : null,
            };
            file.Licensing.License = settings.License?.Value;
            file.Database.Password = settings.Password?.Value;
            file.AutomaticVersionCheck.Enabled = settings.Upgrade?.Check;
            file.PrivacyAndNotifications.ShowTrayIcon = settings.TrayIcon?.Show;
            file.PrivacyAndNotifications.ComingFromAwayNotification = user.ComingFromAwayNotification;
            file.General.AllowEdit = user.AllowEdit;
            file.Screenshots.EnableScreenshots = user.EnableScreenshots;
            file.Tracking = new TrackingSettings
            {
                AllowOffTheRecord = user.AllowOffTheRecord, AwayWhenInactiveFor = user.AwayWhenInactiveFor,
                TrackPrivateBrowsing = user.TrackPrivateBrowsing, TrackingLists = user.TrackingLists,
            };
            return file;
        }
    }
}
