/*
 * Gives typed names to entries in a global key/value settings store by wrapping string keys such
 * as "email.port" in extension methods. Reads go through IGlobalAppSettingsSnapshot.Get<T> and
 * writes through IGlobalAppSettingsUpdater.Update or Delete. A getter and its matching setter must
 * use the identical key string, or a value written by one will not be seen by the other. Most
 * members pass values through unchanged. The ones with logic are the authentication-type
 * normalization with an OS-dependent default, the server URL fallback, the bool-to-enum setters
 * for display formats and the DateTimeOffset-to-DateTime conversion.
 */
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Setup;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Being extension methods, these are called on a snapshot or updater instance, so adding a setting
/// means adding a key-bound pair here rather than changing the store interfaces.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    /// <summary>
    /// Reads the value as a nullable DateTimeOffset and strips the offset, so 09:00 at +02:00 comes
    /// back as a DateTime of 09:00 with unspecified Kind, not converted to UTC or local time.
    /// </summary>
    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        DateTimeOffset? res = appSettingsSnapshot.Get<DateTimeOffset?>("postChanges.minActivityDate");
        // The null test must come first, because reading res.Value on an empty nullable would
        // throw InvalidOperationException.
        return res == null ? null : res.Value.DateTime;
    }

    public static string[] AllowOrigins(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // The array is returned exactly as the snapshot supplies it, with no default, trimming or
        // de-duplication applied here.
        return appSettingsSnapshot.Get<string[]>("web.allowOrigins");
    }

    public static bool DemoEnabled(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        return appSettingsSnapshot.Get<bool>("demo.enabled");
    }

    /// <summary>
    /// Evaluated once when the type is initialized, from the host OS, so a Windows host defaults to
    /// "Windows" and any other host defaults to "ManicTime". It is the answer for a missing or
    /// unrecognized configured type.
    /// </summary>
    private static readonly string DefaultAuthenticationType = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" : "ManicTime";
    /// <summary>
    /// Normalizes the configured authentication type to one of two canonical spellings, so callers
    /// can use exact ordinal comparison, as ManicTimeAuthenticationEnabled does.
    /// </summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        string type = appSettingsSnapshot.Get<string>("web.authentication.type");
        // Handled before the switch because the when guards call type.Equals, which would throw
        // NullReferenceException on a null string.
        if (type == null)
            return DefaultAuthenticationType;

        // Each case uses a var pattern that matches anything, so the when guard alone decides the
        // branch, and the guards are tried in order.
        switch (type)
        {
            // Matching ignores case but the returned value is canonical, so "windows" or "WINDOWS"
            // both come back as "Windows".
            case var _ when type.Equals("Windows", StringComparison.OrdinalIgnoreCase):
                return "Windows";
            case var _ when type.Equals("ManicTime", StringComparison.OrdinalIgnoreCase):
                return "ManicTime";
            // Any other text, including an empty string or something like "Basic", falls back to
            // the OS-based default rather than being returned or rejected.
            default:
                return DefaultAuthenticationType;
        }
    }

    public static string[] AuthenticationProtocols(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // Passed through unchanged; unlike AuthenticationType, no normalization or default is
        // applied to the protocol list.
        return appSettingsSnapshot.Get<string[]>("web.authentication.protocols");
    }

    public static string ServerUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        return appSettingsSnapshot.Get<string>("web.serverUrl");
    }

    /// <summary>
    /// The setter performs no CanUpdate check of its own, so callers that need it should consult
    /// CanUpdateServerUrl first.
    /// </summary>
    public static void SetServerUrl(this IGlobalAppSettingsUpdater updater, string value)
    {
        updater.Update("web.serverUrl", value);
    }

    public static bool CanUpdateServerUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // Asks the snapshot about the same "web.serverUrl" key that ServerUrl reads and
        // SetServerUrl writes.
        return appSettingsSnapshot.CanUpdate("web.serverUrl");
    }

    public static string GetListeningUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        return appSettingsSnapshot.Get<string>("web.listeningUrl");
    }

    public static void SetEnvironmentDeviceName(this IGlobalAppSettingsUpdater updater, string value)
    {
        updater.Update("environment.deviceName", value);
    }

    /// <summary>
    /// A configured server URL takes precedence, and the listening URL is used only when ServerUrl
    /// returns null. An empty string is not null, so an empty configured URL is returned as-is with
    /// no fallback.
    /// </summary>
    public static string GetActualServerUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        return appSettingsSnapshot.ServerUrl() ?? appSettingsSnapshot.GetListeningUrl();
    }

    public static bool ManicTimeAuthenticationEnabled(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // Relies on AuthenticationType returning the canonical "ManicTime" spelling, since the
        // comparison here is case-sensitive.
        return appSettingsSnapshot.AuthenticationType() == "ManicTime";
    }

    public static int? GetScreenshotsMaxScreenshotSize(this IGlobalAppSettingsSnapshot snapshot)
    {
        // The three screenshot integers are nullable in both directions, so a setter given null
        // writes null through Update rather than skipping the write.
        return snapshot.Get<int?>("screenshots.maxScreenshotSize");
    }

    public static void SetScreenshotsMaxScreenshotSize(this IGlobalAppSettingsUpdater updater, int? value)
    {
        updater.Update("screenshots.maxScreenshotSize", value);
    }

    public static int? GetScreenshotsQuality(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<int?>("screenshots.quality");
    }

    public static void SetScreenshotsQuality(this IGlobalAppSettingsUpdater updater, int? value)
    {
        updater.Update("screenshots.quality", value);
    }

    public static int? GetScreenshotsMinInterval(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<int?>("screenshots.minInterval");
    }

    public static void SetScreenshotsMinInterval(this IGlobalAppSettingsUpdater updater, int? value)
    {
        updater.Update("screenshots.minInterval", value);
    }

    public static bool GetScreenshotsBlur(this IGlobalAppSettingsSnapshot snapshot)
    {
        // The blur flag is read as a plain bool, while the size, quality and interval settings
        // above keep a nullable type.
        return snapshot.Get<bool>("screenshots.blur");
    }

    public static void SetScreenshotsBlur(this IGlobalAppSettingsUpdater updater, bool value)
    {
        updater.Update("screenshots.blur", value);
    }

    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool value)
    {
        updater.Update("screenshots.enabled", value);
    }

    public static void SetDisplayHourFormat(this IGlobalAppSettingsUpdater updater, bool value)
    {
        // Stores an enum rather than the bool: true becomes Format24h and false becomes Format12h.
        // GetDisplayHourFormat returns that enum, so a caller wanting the bool back compares it
        // with Format24h.
        updater.Update("display.hourFormat", value ? DisplayHourFormat.Format24h : DisplayHourFormat.Format12h);
    }

    public static string GetDisplayDateFormat(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<string>("display.dateFormat");
    }

    public static void SetDisplayDateFormat(this IGlobalAppSettingsUpdater updater, string value)
    {
        updater.Update("display.dateFormat", value);
    }

    public static string GetDisplayDecimalSeparator(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<string>("display.decimalSeparator");
    }

    public static void SetDisplayDecimalSeparator(this IGlobalAppSettingsUpdater updater, string value)
    {
        updater.Update("display.decimalSeparator", value);
    }

    public static void SetDisplayStatisticsTimeSpanFormat(this IGlobalAppSettingsUpdater updater, bool value)
    {
        // Same bool-to-enum mapping as the hour format: true stores Hours and false stores
        // HoursAndMinutes. GetDisplayStatisticsTimeSpanFormat returns the enum.
        updater.Update("display.statisticsTimeSpanFormat", value ? TimeSpanFormat.Hours : TimeSpanFormat.HoursAndMinutes);
    }

    public static bool GetGeneralCustomCategoriesEnabled(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<bool>("general.customCategoriesEnabled");
    }

    public static void SetGeneralCustomCategoriesEnabled(this IGlobalAppSettingsUpdater updater, bool value)
    {
        updater.Update("general.customCategoriesEnabled", value);
    }

    public static RequiredPresenceSettings GetWorkTimeRequiredPresence(this IGlobalAppSettingsSnapshot snapshot)
    {
        // The work-time settings are whole objects stored under single keys, so each setter
        // replaces the value at its key with the object passed in.
        return snapshot.Get<RequiredPresenceSettings>("workTime.requiredPresence");
    }

    public static void SetWorkTimeRequiredPresence(this IGlobalAppSettingsUpdater updater, RequiredPresenceSettings value)
    {
        updater.Update("workTime.requiredPresence", value);
    }

    public static ExpectedWorkHoursSettings GetWorkTimeExpectedWorkHours(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<ExpectedWorkHoursSettings>("workTime.expectedWorkHours");
    }

    public static void SetWorkTimeExpectedWorkHours(this IGlobalAppSettingsUpdater updater, ExpectedWorkHoursSettings value)
    {
        updater.Update("workTime.expectedWorkHours", value);
    }

    public static ServerActiveTimeSettings GetWorkTimeActiveTime(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<ServerActiveTimeSettings>("workTime.activeTime");
    }

    public static void SetWorkTimeActiveTime(this IGlobalAppSettingsUpdater updater, ServerActiveTimeSettings value)
    {
        updater.Update("workTime.activeTime", value);
    }

    public static List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot)
    {
        // The list instance comes straight from the snapshot, with no copy made here.
        return snapshot.Get<List<CustomWorkTimeSettings>>("workTime.custom");
    }

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTimeSettings> value)
    {
        updater.Update("workTime.custom", value);
    }

    /// <summary>
    /// Checks the same "workTime.custom" key written by SetWorkTimeCustomWorkTime, which does not
    /// perform the check itself.
    /// </summary>
    public static bool CanUpdateWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.CanUpdate("workTime.custom");
    }

    public static string GetEmailFromDisplayName(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<string>("email.fromDisplayName");
    }

    public static void SetEmailFromDisplayName(this IGlobalAppSettingsUpdater updater, string value)
    {
        updater.Update("email.fromDisplayName", value);
    }

    public static string GetEmailFromAddress(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<string>("email.fromAddress");
    }

    public static void SetEmailFromAddress(this IGlobalAppSettingsUpdater updater, string value)
    {
        updater.Update("email.fromAddress", value);
    }

    public static int GetEmailSmtpProviderId(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<int>("email.smtpProviderId");
    }

    /// <summary>
    /// The setter takes a nullable int, so null can be passed straight through to Update.
    /// </summary>
    public static void SetEmailSmtpProviderId(this IGlobalAppSettingsUpdater updater, int? value)
    {
        updater.Update("email.smtpProviderId", value);
    }

    public static int? GetEmailPort(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<int?>("email.port");
    }

    public static void SetEmailPort(this IGlobalAppSettingsUpdater updater, int? value)
    {
        updater.Update("email.port", value);
    }

    public static string GetEmailHostName(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<string>("email.hostName");
    }

    public static void SetEmailHostName(this IGlobalAppSettingsUpdater updater, string value)
    {
        updater.Update("email.hostName", value);
    }

    public static bool GetEmailSslEnabled(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<bool>("email.sslEnabled");
    }

    public static void SetEmailSslEnabled(this IGlobalAppSettingsUpdater updater, bool value)
    {
        updater.Update("email.sslEnabled", value);
    }

    public static bool GetEmailAuthEnabled(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<bool>("email.authEnabled");
    }

    public static void SetEmailAuthEnabled(this IGlobalAppSettingsUpdater updater, bool value)
    {
        updater.Update("email.authEnabled", value);
    }

    public static string GetEmailUsername(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<string>("email.username");
    }

    public static void SetEmailUsername(this IGlobalAppSettingsUpdater updater, string value)
    {
        updater.Update("email.username", value);
    }

    public static string GetEmailPassword(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<string>("email.password");
    }

    public static void SetEmailPassword(this IGlobalAppSettingsUpdater updater, string value)
    {
        updater.Update("email.password", value);
    }

    /// <summary>
    /// Passes the parent segment "email" rather than any of the leaf keys such as "email.port" used
    /// by the accessors above.
    /// </summary>
    public static void DeleteEmailSettings(this IGlobalAppSettingsUpdater updater)
    {
        updater.Delete("email");
    }

    public static object GetEmail(this IGlobalAppSettingsSnapshot snapshot)
    {
        // Uses the non-generic Get, so the "email" section comes back untyped as object and the
        // caller must deal with its shape.
        return snapshot.Get("email");
    }

    public static EmailReport[] GetEmailReportingReports(this IGlobalAppSettingsSnapshot snapshot)
    {
        // Report definitions live under "emailReporting" and their state under the separate
        // top-level key "emailReportingState". Each array is read and written as a whole.
        return snapshot.Get<EmailReport[]>("emailReporting.reports");
    }

    public static void SetEmailReportingReports(this IGlobalAppSettingsUpdater updater, EmailReport[] value)
    {
        updater.Update("emailReporting.reports", value);
    }

    public static EmailReportState[] GetEmailReportingStateReports(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<EmailReportState[]>("emailReportingState.reports");
    }

    public static void SetEmailReportingStateReports(this IGlobalAppSettingsUpdater updater, EmailReportState[] value)
    {
        updater.Update("emailReportingState.reports", value);
    }

    public static int GetPermissionsDefaultServerRoleId(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<int>("permissions.defaultServerRoleId");
    }

    public static void SetPermissionsDefaultServerRoleId(this IGlobalAppSettingsUpdater updater, int value)
    {
        updater.Update("permissions.defaultServerRoleId", value);
    }

    /// <summary>
    /// The password policy values are plain ints with no range checks here, so a setter writes
    /// whatever it is given, including zero or a negative number.
    /// </summary>
    public static int GetPasswordPolicyMinLength(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<int>("passwordPolicy.minLength");
    }

    public static void SetPasswordPolicyMinLength(this IGlobalAppSettingsUpdater updater, int value)
    {
        updater.Update("passwordPolicy.minLength", value);
    }

    public static int GetPasswordPolicyMinCharacterGroups(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<int>("passwordPolicy.minCharacterGroups");
    }

    public static void SetPasswordPolicyMinCharacterGroups(this IGlobalAppSettingsUpdater updater, int value)
    {
        updater.Update("passwordPolicy.minCharacterGroups", value);
    }

    /// <summary>
    /// Stored as a TimeSpan; how it is serialized is up to the settings store behind Update and
    /// Get.
    /// </summary>
    public static TimeSpan GetGeneralMinRepublishTime(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<TimeSpan>("general.minRepublishTime");
    }

    public static void SetGeneralMinRepublishTime(this IGlobalAppSettingsUpdater updater, TimeSpan value)
    {
        updater.Update("general.minRepublishTime", value);
    }

    /// <summary>
    /// Fully qualified because the imported namespace Oblatix.ManicTime.Server.ClientSettings is
    /// also named ClientSettings, and the bare name would resolve to the namespace, not the class.
    /// </summary>
    public static ClientSettings.ClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<ClientSettings.ClientSettings>("clientSettings");
    }

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettings.ClientSettings value)
    {
        updater.Update("clientSettings", value);
    }

    public static ClientSettingsLicensingDto GetLicense(this IGlobalAppSettingsSnapshot snapshot)
    {
        // Reads the nested "clientSettings.licensing" path directly, so licensing data comes back
        // without loading the whole ClientSettings object that GetClientSettings returns.
        return snapshot.Get<ClientSettingsLicensingDto>("clientSettings.licensing");
    }

    public static JsonDeploymentFile GetDeploymentFile(this IGlobalAppSettingsSnapshot snapshot)
    {
        // Deployment data uses two keys with different types: "deployment.file" holds a
        // JsonDeploymentFile and "deployment.content" holds a DeploymentFileDto.
        return snapshot.Get<JsonDeploymentFile>("deployment.file");
    }

    public static void SetDeploymentFile(this IGlobalAppSettingsUpdater updater, JsonDeploymentFile value)
    {
        updater.Update("deployment.file", value);
    }

    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<DeploymentFileDto>("deployment.content");
    }

    public static void SetDeploymentContent(this IGlobalAppSettingsUpdater updater, DeploymentFileDto value)
    {
        updater.Update("deployment.content", value);
    }

    public static string GetTranslationsPath(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<string>("translations.path");
    }

    public static void SetTranslationsPath(this IGlobalAppSettingsUpdater updater, string value)
    {
        updater.Update("translations.path", value);
    }
    
    public static Themes GetTheme(this IGlobalAppSettingsSnapshot snapshot)
    {
        // Read as the Themes enum; the setter writes the enum value given, with no mapping from
        // another type.
        return snapshot.Get<Themes>("display.theme");
    }

    public static void SetTheme(this IGlobalAppSettingsUpdater updater, Themes value)
    {
        updater.Update("display.theme", value);
    }

    public static string GetDisplayLanguage(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<string>("display.language");
    }

    public static void SetDisplayLanguage(this IGlobalAppSettingsUpdater updater, string value)
    {
        updater.Update("display.language", value);
    }

    public static DisplayHourFormat GetDisplayHourFormat(this IGlobalAppSettingsSnapshot snapshot)
    {
        // Returns the enum stored by SetDisplayHourFormat, which takes a bool rather than this
        // enum.
        return snapshot.Get<DisplayHourFormat>("display.hourFormat");
    }

    public static TimeSpanFormat GetDisplayStatisticsTimeSpanFormat(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<TimeSpanFormat>("display.statisticsTimeSpanFormat");
    }

    public static DayOfWeek GetGeneralFirstDayOfWeek(this IGlobalAppSettingsSnapshot snapshot)
    {
        // Uses System.DayOfWeek, so the stored value round-trips as that enum type through Get and
        // Update.
        return snapshot.Get<DayOfWeek>("general.firstDayOfWeek");
    }

    public static void SetGeneralFirstDayOfWeek(this IGlobalAppSettingsUpdater updater, DayOfWeek value)
    {
        updater.Update("general.firstDayOfWeek", value);
    }
}
