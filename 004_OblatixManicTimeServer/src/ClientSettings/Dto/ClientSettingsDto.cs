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
    }
}
