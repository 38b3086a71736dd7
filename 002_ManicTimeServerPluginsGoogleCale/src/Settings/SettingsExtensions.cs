/*
 * Reads and writes the Google Calendar plugin's entries in global app settings, each under its own
 * "googleCalendar." key. Readers use a snapshot, and writers go through an updater with
 * UpdateOptions.SingleSignedInUser. The client secret and the refresh token pass through ie.E when
 * stored and ie.DOrNull when read. The timeline key and the calendar ids are stored as given.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

public static class SettingsExtensions
{
    public static Configuration GetGoogleCalendarConfiguration(this IGlobalAppSettingsSnapshot snapshot, IE ie)
    {
        var value = snapshot.Get<Configuration>("googleCalendar.configuration");
        // The with-expression returns a copy, so the snapshot's record is not changed. A null
        // secret stays null and is never passed to DOrNull.
        return value == null ? null : value with { ClientSecret = value.ClientSecret == null ? null : ie.DOrNull(value.ClientSecret) };
    }

    public static void SetGoogleCalendarConfiguration(this IGlobalAppSettingsUpdater updater, Configuration value, IE ie) =>
        updater.Update("googleCalendar.configuration", value with { ClientSecret = value.ClientSecret == null ? null : ie.E(value.ClientSecret) }, UpdateOptions.SingleSignedInUser);

    public static string GetGoogleCalendarRefreshToken(this IGlobalAppSettingsSnapshot snapshot, IE ie)
    {
        var value = snapshot.Get<string>("googleCalendar.refreshToken");
        // A missing token returns null without calling DOrNull.
        return value == null ? null : ie.DOrNull(value);
    }

    public static void SetGoogleCalendarRefreshToken(this IGlobalAppSettingsUpdater updater, string value, IE ie) =>
        updater.Update("googleCalendar.refreshToken", ie.E(value), UpdateOptions.SingleSignedInUser);

    public static string GetGoogleCalendarTimelineKey(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("googleCalendar.timelineKey");

    public static void SetGoogleCalendarTimelineKey(this IGlobalAppSettingsUpdater updater, string value) =>
        updater.Update("googleCalendar.timelineKey", value, UpdateOptions.SingleSignedInUser);

    public static string[] GetGoogleCalendarSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string[]>("googleCalendar.calendars");

    public static void SetGoogleCalendarSettings(this IGlobalAppSettingsUpdater updater, string[] calendarIds) =>
        updater.Update("googleCalendar.calendars", calendarIds, UpdateOptions.SingleSignedInUser);

    /// <summary>
    /// Deletes the "googleCalendar" key, which is the prefix shared by every key above.
    /// </summary>
    public static void DeleteGoogleCalendar(this IGlobalAppSettingsUpdater updater) => updater.Delete("googleCalendar");
}
