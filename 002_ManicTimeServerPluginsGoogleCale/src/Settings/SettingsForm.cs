/*
 * Record that holds the settings form's CalendarList as a string array.
 */
namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

public record SettingsForm(string[] CalendarList);
