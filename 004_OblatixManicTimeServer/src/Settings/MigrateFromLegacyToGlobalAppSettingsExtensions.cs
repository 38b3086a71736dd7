/*
 * Turns one legacy server settings object into a DynamicSettings set, with each old field written
 * under a dotted key such as "display.dateFormat" or "email.port". The legacy shape is reshaped on
 * the way: booleans become enums, flat fields are grouped into objects, empty strings become null,
 * and the mail reports are split into model and state. The calls chain through UpdateOrNull, and
 * each call passes defaultSettings along. GetDeviceNameFromUrl derives the device name from the
 * legacy server URL.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Settings
{
    public static class MigrateFromLegacyToGlobalAppSettingsExtensions
    {
        /// <summary>
        /// Builds the result by handing whatever DynamicSettings each UpdateOrNull returns to the
        /// next call. Every mapped value, the null ones included, goes through the same call with
        /// the same defaultSettings. The caller starts from an empty DynamicSettings, so the result
        /// holds only what this chain writes.
        /// </summary>
        public static DynamicSettings MigrateToGlobalAppSettings(this DynamicSettings dynamicSettings, ServerSettings serverSettings, DynamicSettings defaultSettings)
        {

            // 2023-04-13 Migrate mail report settings
            (EmailReport model, EmailReportState state)[] reports = serverSettings.MailingSettings?.MailReports?
                .Select(MailReportSettingsHelper.ToSaveFormat).ToArray();

          
            // 2023-04-13 Add new settings from legacy server settings
            return dynamicSettings
                .UpdateOrNull("environment.deviceName", GetDeviceNameFromUrl(serverSettings.ServerUrl), defaultSettings)
                .UpdateOrNull("display.dayStartShift", serverSettings.ShiftDayStart, defaultSettings)
                .UpdateOrNull("screenshots.enabled", serverSettings.Screenshots.Enabled, defaultSettings)
                .UpdateOrNull("screenshots.dir", serverSettings.Screenshots.Dir, defaultSettings)
                .UpdateOrNull("screenshots.keepDays", serverSettings.Screenshots.KeepDays, defaultSettings)
                .UpdateOrNull("screenshots.blur", serverSettings.Screenshots.Blur, defaultSettings)
                .UpdateOrNull("display.hourFormat", serverSettings.HourFormat24 ? DisplayHourFormat.TwentyFour : DisplayHourFormat.Twelve, defaultSettings)
                .UpdateOrNull("display.dateFormat", serverSettings.DateFormat, defaultSettings)
                .UpdateOrNull("general.firstDayOfWeek", serverSettings.FirstDayOfWeek, defaultSettings)
                .UpdateOrNull("display.decimalSeparator", serverSettings.DecimalSeparator, defaultSettings)
                .UpdateOrNull("display.statisticsTimeSpanFormat", serverSettings.UseDecimalHourFormat ? TimeSpanFormat.Decimal : TimeSpanFormat.Longhand, defaultSettings)
                .UpdateOrNull("general.customCategoriesEnabled", serverSettings.CustomCategoriesEnabled, defaultSettings)
                .UpdateOrNull("workTime.requiredPresence", new RequiredPresenceSettings
                {
                    Enabled = serverSettings.RequiredPresenceEnabled,
                    StartTimeOfDay = serverSettings.RequiredPresenceFrom,
                    EndTimeOfDay = serverSettings.RequiredPresenceTo
                }, defaultSettings)
                .UpdateOrNull("workTime.expectedWorkHours", new ExpectedWorkHoursSettings
                {
                    Enabled = serverSettings.ExpectedUserWorkHoursEnabled,
                    Hours = serverSettings.ExpectedUserWorkHours
                }, defaultSettings)
                .UpdateOrNull("workTime.activeTime", serverSettings.ActiveTimeSettings, defaultSettings)
                .UpdateOrNull("workTime.custom", serverSettings.CustomWorkTimeSettings, defaultSettings)
                .UpdateOrNull("email.fromDisplayName", serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.FromMail) 
                    ? null : serverSettings.MailingSettings.FromMail, defaultSettings) 
                .UpdateOrNull("email.fromAddress", serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.FromMailAddress) 
                    ? null : serverSettings.MailingSettings.FromMailAddress, defaultSettings)
                .UpdateOrNull("email.smtpProviderId", serverSettings.MailingSettings?.PredefinedSmtpProviderId == PredefinedSmtpProviderDic.Custom 
                    ? null : serverSettings.MailingSettings?.PredefinedSmtpProviderId, defaultSettings)
                .UpdateOrNull("email.port", serverSettings.MailingSettings?.Port, defaultSettings)
                .UpdateOrNull("email.hostName", serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.HostName) 
                    ? null : serverSettings.MailingSettings.HostName, defaultSettings)
                .UpdateOrNull("email.sslEnabled", serverSettings.MailingSettings?.SslEnabled, defaultSettings)
                .UpdateOrNull("email.username", serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.Username) 
                    ? null : serverSettings.MailingSettings.Username, defaultSettings)
                .UpdateOrNull("email.password", serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.Password) 
                    ? null : serverSettings.MailingSettings.Password, defaultSettings)
                .UpdateOrNull("emailReporting.reports", reports?.Select(a => a.Item1).ToArray(), defaultSettings)
                .UpdateOrNull("emailReportingState.reports", reports?.Select(a => a.Item2).ToArray(), defaultSettings)
                .UpdateOrNull("passwordPolicy.minLength", serverSettings.MinPasswordLength, defaultSettings)
                .UpdateOrNull("passwordPolicy.minCharacterGroups", serverSettings.MinPasswordCharacterGroups, defaultSettings)
                .UpdateOrNull("general.minRepublishTime", serverSettings.MinRepublishTime, defaultSettings)
                .UpdateOrNull("deployment.file", ClientSettings.Dto.ClientSettingsDto.FromXmlDeploymentFile(serverSettings.Setup), defaultSettings);
        }

        /// <summary>
        /// Keeps only the host part when the value parses as an absolute URI, dropping the scheme,
        /// port and path. A string that does not parse is returned unchanged, and null stays null.
        /// </summary>
        public static string GetDeviceNameFromUrl(string url)
        {
            if (url == null)
            {
                return null;
            }
            else
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    return uri.Host;
                }
                return url;
            }
        }
    }
}
