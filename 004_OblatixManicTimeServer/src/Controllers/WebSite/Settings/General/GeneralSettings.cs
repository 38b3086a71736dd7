/*
 * Flattens server-wide settings and the calling user's identity into a read-only object for the
 * general settings page. Every value is read in the constructor from one settings snapshot, so all
 * fields reflect the same moment. Enum-valued settings are turned into booleans, ints or strings
 * that the page can use directly.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.General
{
    public class GeneralSettings
    {
        /// <summary>
        /// The user may be null; then UserId, Username and DisplayName are all null while the
        /// settings fields are still filled.
        /// </summary>
        public GeneralSettings(GlobalAppSettings globalAppSettings, bool usersTimelineExists, ServerUser user, IMultitenancySettings multitenancySettings)
        {
            var snapshot = globalAppSettings.GetSnapshot();
            ServerUrl = snapshot.GetActualServerUrl();
            IsServerUrlEditable = snapshot.CanUpdateServerUrl();
            Language = snapshot.GetDisplayLanguage();
            // The day-of-week setting is cast to its underlying int.
            FirstDayOfWeek = (int)snapshot.GetGeneralFirstDayOfWeek();
            // True only for the TwentyFour format; any other hour format gives false.
            HourFormat24 = snapshot.GetDisplayHourFormat() == DisplayHourFormat.TwentyFour;
            DateFormat = snapshot.GetDisplayDateFormat();
            DecimalSeparator = snapshot.GetDisplayDecimalSeparator();
            // True only when statistics time spans use the Decimal format.
            UseDecimalHourFormat = snapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;
            CustomCategoriesEnabled = snapshot.GetGeneralCustomCategoriesEnabled();
            CsvDelimiter = snapshot.GetExportCsvDelimiter();
            // The export date-time format is stored as its string form.
            ExportDateFormat = snapshot.GetExportDateTimeFormat().ToString();
            ShiftDayStart = snapshot.GetDayStartShift();
            // Required presence and expected work hours each arrive as one object. Each is split
            // into an enabled flag plus its values, and the values are copied even when the flag
            // is off.
            var requiredPresence = snapshot.GetWorkTimeRequiredPresence();
            RequiredPresenceEnabled = requiredPresence.Enabled;
            RequiredPresenceFrom = requiredPresence.StartTimeOfDay;
            RequiredPresenceTo = requiredPresence.EndTimeOfDay;
            var expectedWorkHours = snapshot.GetWorkTimeExpectedWorkHours();
            ExpectedUserWorkHoursEnabled = expectedWorkHours.Enabled;
            ExpectedUserWorkHours = expectedWorkHours.Hours;
            // Any theme other than Dark gives false.
            DarkTheme = snapshot.GetTheme() == Themes.Dark;
            AuthenticationType = snapshot.AuthenticationType();
            MultitenancyEnabled = multitenancySettings.Enabled;
            UsersTimelineExists = usersTimelineExists;
            UserId = user?.UserId;
            Username = user?.Username;
            // DisplayName is taken from the user's Name property.
            DisplayName = user?.Name;
        }

        public string ServerUrl { get; }
        public bool IsServerUrlEditable { get; }
        public string Language { get; }
        public int FirstDayOfWeek { get; }
        public bool HourFormat24 { get; }
        public string DateFormat { get; }
        public string DecimalSeparator { get; }
        public bool UseDecimalHourFormat { get; }
        public bool CustomCategoriesEnabled { get; }
        public string CsvDelimiter { get; }
        public string ExportDateFormat { get; }
        public int ShiftDayStart { get; }
        public bool RequiredPresenceEnabled { get; }
        public TimeSpan RequiredPresenceFrom { get; }
        public TimeSpan RequiredPresenceTo { get; }
        public bool ExpectedUserWorkHoursEnabled { get; }
        public double ExpectedUserWorkHours { get; }
        public bool DarkTheme { get; }
        public string AuthenticationType { get; }
        public bool MultitenancyEnabled { get; }
        public bool UsersTimelineExists { get; }
        public int? UserId { get; }
        public string Username { get; }
        public string DisplayName { get; }
    }
}
