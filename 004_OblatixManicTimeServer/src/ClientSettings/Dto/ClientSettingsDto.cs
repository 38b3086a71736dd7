/*
 * Holds client settings grouped by section, and converts a legacy XML deployment file into a JSON
 * deployment file. FromXmlDeploymentFile deserializes the XML into ManicTimeSettings and copies
 * each known value into the matching section. It then builds the server section from the first
 * listed server.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;
using Oblatix.ManicTime.Shared.UserSettings.Dto;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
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

        /// <summary>
        /// Both factories return a dto whose sections are all null.
        /// </summary>
        public static ClientSettingsDto CreateDefaultGlobal() => new();

        public static ClientSettingsDto CreateDefaultEveryone() => new();

        public static JsonDeploymentFile FromXmlDeploymentFile(string xml)
        {
            // Null or empty XML returns null instead of a file.
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }

            // Malformed XML makes XmlSerializer throw an InvalidOperationException.
            var settings = (ManicTimeSettings)new XmlSerializer(typeof(ManicTimeSettings)).Deserialize(new StringReader(xml))!;
            var file = new JsonDeploymentFile
            {
                Paths = settings.DataDirectory == null ? null : new PathsSettings { DataDir = settings.DataDirectory.Path },
                Database = { Password = settings.Password?.Value },
                Licensing = { License = settings.License?.Value },
                AutomaticVersionCheck = { Enabled = settings.Upgrade?.Check },
                General = { AllowEdit = settings.UserSettings?.AllowEdit },
                Screenshots = { EnableScreenshots = settings.UserSettings?.EnableScreenshots },
                PrivacyAndNotifications =
                {
                    ShowTrayIcon = settings.TrayIcon?.Show,
                    ComingFromAwayNotification = settings.UserSettings?.ComingFromAwayNotification,
                },
                Tracking =
                {
                    AllowOffTheRecord = settings.UserSettings?.AllowOffTheRecord,
                    AwayWhenInactiveFor = settings.UserSettings?.AwayWhenInactiveFor,
                    TrackPrivateBrowsing = settings.UserSettings?.TrackPrivateBrowsing,
                    TrackingLists = settings.UserSettings?.TrackingLists,
                },
            };
            var server = settings.Servers?.FirstOrDefault();
            // Only the first server is converted, together with the publisher's interval. When
            // there are no servers, Server stays null.
            file.Server = server == null ? null : SettingsServer.CreateServerDtoFromLegacy(server, settings.TimelinePublisher?.PublishInterval);
            return file;
        }
    }
}
