/*
 * Plain data carriers with no logic beyond two constructors: a read shape and a write shape for
 * client settings, a holder for screenshot process lists that the read shape uses, and an
 * immutable license-check result with two shared presets. Most settings come as a value field
 * beside a bool field of the same name plus Override, and nothing here links the two, so the code
 * that reads them decides what the flag means. The write shape carries raw strings (publish
 * interval, tags, tracking lists, schedule times) where the read shape has numbers or DTOs. The
 * write shape also adds Update flags for both passwords.
 */
using System;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings
{
    /// <summary>
    /// Flat bag of public fields with no constructor, so each field starts at its type default
    /// (false, 0, null, the first enum member) until something assigns it.
    /// </summary>
    public class ClientSettingsGetViewModel
    {
        /// <summary>
        /// Unlike the nullable Enabled on the write shape, this is a plain bool, so an unset value
        /// reads as false rather than null.
        /// </summary>
        public bool Enabled;
        public string Guid;
        public string Name;
        public string[] Users;
        public bool ManageClientSettings;
        public bool UserCanChangePublishSettings;
        public bool PublishTagTimeline;
        public bool PublishAutoTagTimeline;
        public bool PublishComputerUsageTimeline;
        public bool PublishApplicationsTimeline;
        public bool PublishDocumentsTimeline;
        public bool PublishScreenshotsOverride;
        public bool PublishScreenshots;
        public bool PublishPhoneCalls;
        public bool PublishLocations;
        /// <summary>
        /// Kept as a string here, while the write shape has no field of this name; it carries Tags
        /// instead.
        /// </summary>
        public string LoadTagsFromServerOption;
        /// <summary>
        /// An int on this side but a string in ClientSettingsPostViewModel, so any code copying
        /// between the two shapes has to parse or format it.
        /// </summary>
        public int PublishInterval;
        public bool AllowSyncPause;
        public bool AllowUserSettingsEdit;
        public bool AllowUserOffTheRecord;
        public int AwayWhenInactiveFor;
        public bool ShowAwayView;
        public bool ShowAwayViewOverride;
        public bool EnableScreenshots;
        public bool EnableScreenshotsOverride;
        /// <summary>
        /// Nullable on this side only; the write shape's TrackPrivateBrowsing is a plain bool, so a
        /// null here has no matching value when it comes back.
        /// </summary>
        public bool? TrackPrivateBrowsing;
        public bool TrackPrivateBrowsingOverride;
        /// <summary>
        /// Carried as one DTO here, whereas the write shape splits the schedule into an override
        /// flag, a weekday string array and From/To strings.
        /// </summary>
        public ClientSettingsTrackingScheduleDto TrackingSchedule;
        public bool ApplicationTrackingOverride;
        public bool WebsiteTrackingOverride;
        public bool DocumentTrackingOverride;
        public bool TitleTrackingOverride;
        /// <summary>
        /// One DTO for all four tracking lists, while the write shape sends each list as a mode
        /// string plus a list string next to its own override flag.
        /// </summary>
        public ClientSettingsTrackingTrackingListDto TrackingLists;
        public bool CheckForNewVersion;
        public bool CheckForNewVersionOverride;
        /// <summary>
        /// The write shape has no ServerTags field; its Tags string is the only tag text that comes
        /// back.
        /// </summary>
        public string ServerTags;
        public bool PasswordOverride;
        /// <summary>
        /// Holds the password value on the read side; the write shape pairs its Password with
        /// UpdatePassword.
        /// </summary>
        public string Password;
        public bool ShowTrayIconOverride;
        public bool ShowTrayIcon;
        public bool KeepUiRunningWhenClosed;
        public bool KeepUiRunningWhenClosedOverride;
        public bool AlwaysRunMinimized;
        public bool AlwaysRunMinimizedOverride;
        public bool StartWhenWindowsStarts;
        public bool StartWhenWindowsStartsOverride;
        public bool ProcessMonitorEnabled;
        public bool ProcessMonitorEnabledOverride;
        public DayOfWeek FirstDayOfWeek;
        public bool FirstDayOfWeekOverride;
        public int DayStartShift;
        public bool DayStartShiftOverride;
        public bool TrackAwayWithIdleTimeOverride;
        public bool TrackAwayWithIdleTime;
        public bool TreatSoundAsActive;
        public bool TrackWindowTitles;
        public bool TrackWindowTitlesOverride;
        public int MinActivityDuration;
        public bool MinActivityDurationOverride;
        public bool TrackFavicons;
        public bool TrackFaviconsOverride;
        public bool ShowAwayViewIfStopwatchIsRunning;
        public bool ShowAwayViewIfStopwatchIsRunningOverride;
        public bool ShowAwayViewAlwaysAfterUnlock;
        public bool ShowAwayViewAlwaysAfterUnlockOverride;
        public bool LoginRequired;
        public bool LoginRequiredOverride;
        public int ReminderInterval;
        public bool ReminderIntervalOverride;
        public TrackOnClose TrackOnClose;
        public bool TrackOnCloseOverride;
        public LockOnClose LockOnClose;
        public bool LockOnCloseOverride;
        public bool TooltipDisplay;
        public bool TooltipDisplayOverride;
        public ClientSettingsScreenCaptureMode CaptureMode;
        public bool CaptureModeOverride;
        public int Interval;
        public bool IntervalOverride;
        public ClientSettingsScreenshotsImageFormat Format;
        public bool FormatOverride;
        public int ResolutionScale;
        public bool ResolutionScaleOverride;
        public int Quality;
        public bool QualityOverride;
        public bool DoNotObserveApplicationChange;
        public bool DoNotObserveApplicationChangeOverride;
        public int MaxEnvironmentDirSize;
        public bool MaxEnvironmentDirSizeOverride;
        public string ScreenshotsDir;
        public bool ScreenshotsDirOverride;
        public int KeepDays;
        public bool KeepDaysOverride;
        public bool ScreenshotsTrackingOverride;
        /// <summary>
        /// Structured process lists here, while the write shape sends the same setting as the
        /// ScreenshotsTracking and ScreenshotList strings.
        /// </summary>
        public ScreenshotTrackingLists ScreenshotList;
        public bool EnableBackup;
        public bool EnableBackupOverride;
        public bool DailyBackup;
        /// <summary>
        /// A field named DayOfWeek with type int? sits in the same class as the System.DayOfWeek
        /// type used for FirstDayOfWeek. Type positions still resolve to the enum, but inside this
        /// class an expression such as DayOfWeek.Monday would bind to this field, so the enum would
        /// need the System qualifier.
        /// </summary>
        public int? DayOfWeek;
        public TimeSpan TimeOfDay;
        /// <summary>
        /// TimeOfDay and TimeOfWeek are separate TimeSpan fields beside DailyBackup; both always
        /// hold a value, defaulting to TimeSpan.Zero.
        /// </summary>
        public TimeSpan TimeOfWeek;
        public bool BackupScheduleOverride;
        public string FileName;
        public bool FileNameOverride;
        public string Folder;
        public bool FolderOverride;
        public bool BackupFeatureOverride;
        public bool ReportsDatabaseFeatureEnabled;
        public bool ScreenshotsFeatureEnabled;
        public bool KeepCountOverride;
        public int KeepCount;
        /// <summary>
        /// KeepCountAll sits beside the numeric KeepCount as its own flag, so a KeepCount of 0 and
        /// KeepCountAll being true are separate states.
        /// </summary>
        public bool KeepCountAll;
        public ExportDateTimeFormat ExportDateTimeFormat;
        public bool ExportDateTimeFormatOverride;
        public TimeSpanFormat DaySummaryTimeSpanFormat;
        public bool DaySummaryTimeSpanFormatOverride;
        public TimeSpanFormat StatisticsTimeSpanFormat;
        public bool StatisticsTimeSpanFormatOverride;
        public bool ShowOvernightInactivityOverride;
        public bool ShowOvernightInactivity;
        public bool SnapPeriodOverride;
        public int SnapPeriod;
        public bool RememberZoomRangeOverride;
        public bool RememberZoomRange;
        public bool ProxyAuthenticationOverride;
        public bool ProxyAuthenticationEnable;
        public string ProxyAuthenticationUsername;
        /// <summary>
        /// Proxy credentials travel as plain strings on both shapes; the write shape adds
        /// UpdateProxyAuthenticationPassword next to its copy.
        /// </summary>
        public string ProxyAuthenticationPassword;
    }

    /// <summary>
    /// Unlike the settings bags, this uses properties with public setters, so the lists can be
    /// replaced after construction.
    /// </summary>
    public class ScreenshotTrackingLists
    {
        public string[] ProcessWhitelist { get; set; }
        public string[] ProcessBlacklist { get; set; }
        /// <summary>
        /// Stores the given arrays by reference without copying or null checks, so later changes to
        /// the caller's arrays show through these properties and null lists are kept as null.
        /// </summary>
        public ScreenshotTrackingLists(string[] processWhitelist, string[] processBlacklist)
        {
            ProcessWhitelist = processWhitelist;
            ProcessBlacklist = processBlacklist;
        }
    }

    /// <summary>
    /// Write-side counterpart of the read shape, with the same default-initialised public fields
    /// and no validation of its own.
    /// </summary>
    public class ClientSettingsPostViewModel
    {
        /// <summary>
        /// Nullable, so a null here can be told apart from an explicit false, which the read
        /// shape's plain bool cannot do.
        /// </summary>
        public bool? Enabled;
        public string Guid;
        public string Name;
        public string[] Users;
        public bool UserCanChangePublishSettings;
        public bool PublishTagTimeline;
        public bool PublishAutoTagTimeline;
        public bool PublishComputerUsageTimeline;
        public bool PublishApplicationsTimeline;
        public bool PublishDocumentsTimeline;
        public bool PublishScreenshotsOverride;
        public bool PublishScreenshots;
        public bool PublishLocations;
        public bool PublishPhoneCalls;
        public string Tags;
        /// <summary>
        /// A string here, unlike the int on the read shape, so it must be parsed before use and may
        /// hold text that is not a number.
        /// </summary>
        public string PublishInterval;
        public bool AllowSyncPause;
        public bool AllowUserSettingsEdit;
        public bool AllowUserOffTheRecord;
        public int AwayWhenInactiveFor;
        public bool ShowAwayView;
        public bool ShowAwayViewOverride;
        public bool EnableScreenshots;
        public bool EnableScreenshotsOverride;
        public bool TrackPrivateBrowsing;
        public bool TrackPrivateBrowsingOverride;
        public bool TrackingScheduleOverride;
        /// <summary>
        /// Weekdays arrive as strings rather than DayOfWeek values, and TrackingScheduleFrom and
        /// TrackingScheduleTo are strings too, so all three need parsing.
        /// </summary>
        public string[] TrackingScheduleWeekdays;
        public string TrackingScheduleFrom;
        public string TrackingScheduleTo;
        public bool ApplicationTrackingOverride;
        /// <summary>
        /// Each tracking list comes as a mode string and a list string next to its override flag;
        /// the same pattern repeats for websites, documents and titles below.
        /// </summary>
        public string ApplicationTracking;
        public string ApplicationsList;
        public bool WebsiteTrackingOverride;
        public string WebSiteTracking;
        public string WebSitesList;
        public bool DocumentTrackingOverride;
        public string DocumentTracking;
        public string DocumentsList;
        public bool TitleTrackingOverride;
        public string TitleTracking;
        public string TitlesList;
        public bool CheckForNewVersion;
        public bool CheckForNewVersionOverride;
        public bool PasswordOverride;
        public string Password;
        /// <summary>
        /// Sits next to Password so a posted form can say whether the Password field is meant to be
        /// applied at all.
        /// </summary>
        public bool UpdatePassword;
        public bool KeepUiRunningWhenClosed;
        public bool KeepUiRunningWhenClosedOverride;
        public bool AlwaysRunMinimized;
        public bool AlwaysRunMinimizedOverride;
        public bool StartWhenWindowsStarts;
        public bool StartWhenWindowsStartsOverride;
        public bool ProcessMonitorEnabled;
        public bool ProcessMonitorEnabledOverride;
        public DayOfWeek FirstDayOfWeek;
        public bool FirstDayOfWeekOverride;
        public int DayStartShift;
        public bool DayStartShiftOverride;
        public bool TrackAwayWithIdleTimeOverride;
        public bool TrackAwayWithIdleTime;
        public bool TreatSoundAsActive;
        public bool TrackWindowTitles;
        public bool TrackWindowTitlesOverride;
        public int MinActivityDuration;
        public bool MinActivityDurationOverride;
        public bool TrackFavicons;
        public bool TrackFaviconsOverride;
        public bool ShowAwayViewIfStopwatchIsRunning;
        public bool ShowAwayViewIfStopwatchIsRunningOverride;
        public bool ShowAwayViewAlwaysAfterUnlock;
        public bool ShowAwayViewAlwaysAfterUnlockOverride;
        public bool ShowTrayIcon;
        public bool ShowTrayIconOverride;
        public bool LoginRequired;
        public bool LoginRequiredOverride;
        public int ReminderInterval;
        public bool ReminderIntervalOverride;
        public TrackOnClose TrackOnClose;
        public bool TrackOnCloseOverride;
        public LockOnClose LockOnClose;
        public bool LockOnCloseOverride;
        public bool TooltipDisplay;
        public bool TooltipDisplayOverride;
        public ClientSettingsScreenCaptureMode CaptureMode;
        public bool CaptureModeOverride;
        public ClientSettingsScreenshotsImageFormat Format;
        public bool FormatOverride;
        public int ResolutionScale;
        public bool ResolutionScaleOverride;
        public int Interval;
        public bool IntervalOverride;
        public int Quality;
        public bool QualityOverride;
        public bool DoNotObserveApplicationChange;
        public bool DoNotObserveApplicationChangeOverride;
        public int MaxEnvironmentDirSize;
        public bool MaxEnvironmentDirSizeOverride;
        public string ScreenshotsDir;
        public bool ScreenshotsDirOverride;
        public int KeepDays;
        public bool KeepDaysOverride;
        public bool ScreenshotsTrackingOverride;
        public string ScreenshotsTracking;
        /// <summary>
        /// Screenshot lists come back as one string paired with the ScreenshotsTracking mode, not
        /// as the whitelist and blacklist arrays of ScreenshotTrackingLists.
        /// </summary>
        public string ScreenshotList;
        public bool EnableBackup;
        public bool EnableBackupOverride;
        public bool DailyBackup;
        /// <summary>
        /// Has the same name clash with System.DayOfWeek as the read shape's DayOfWeek field, so
        /// inside this class the enum needs the System qualifier in expressions.
        /// </summary>
        public int? DayOfWeek;
        public TimeSpan TimeOfDay;
        public TimeSpan TimeOfWeek;
        public bool BackupScheduleOverride;
        public string FileName;
        public bool FileNameOverride;
        public string Folder;
        public bool FolderOverride;
        public bool BackupFeatureOverride;
        public bool ReportsDatabaseFeatureEnabled;
        public bool ScreenshotsFeatureEnabled;
        public bool KeepCountOverride;
        public int KeepCount;
        public bool KeepCountAll;
        public ExportDateTimeFormat ExportDateTimeFormat;
        public bool ExportDateTimeFormatOverride;
        public TimeSpanFormat DaySummaryTimeSpanFormat;
        public bool DaySummaryTimeSpanFormatOverride;
        public TimeSpanFormat StatisticsTimeSpanFormat;
        public bool StatisticsTimeSpanFormatOverride;
        public bool ShowOvernightInactivityOverride;
        public bool ShowOvernightInactivity;
        public bool SnapPeriodOverride;
        public int SnapPeriod;
        public bool RememberZoomRangeOverride;
        public bool RememberZoomRange;
        public bool ProxyAuthenticationOverride;
        public bool ProxyAuthenticationEnable;
        public string ProxyAuthenticationUsername;
        public string ProxyAuthenticationPassword;
        /// <summary>
        /// Plays the same role for the proxy password that UpdatePassword plays for Password.
        /// </summary>
        public bool UpdateProxyAuthenticationPassword;
    }

    /// <summary>
    /// Immutable once built: all three properties are get-only and are set only in the constructor.
    /// </summary>
    public class LicenseCheckResult
    {
        /// <summary>
        /// Null in the Null preset; InvalidLicenseKey carries a fixed message instead.
        /// </summary>
        public string ErrorMessage { get; }
        public DateTime? FreeUpgradeExpirationDate { get; }
        public int? Quantity { get; }

        /// <summary>
        /// Shared preset with all three values null. These are public static fields rather than
        /// read-only ones, so they can be reassigned.
        /// </summary>
        public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
        /// <summary>
        /// Shared preset with only an error message set; the expiration date and quantity stay
        /// null.
        /// </summary>
        public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid license key", null, null);
        /// <summary>
        /// Assigns the three arguments as given with no checks, so any mix of nulls is accepted.
        /// </summary>
        public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }
    }
}
