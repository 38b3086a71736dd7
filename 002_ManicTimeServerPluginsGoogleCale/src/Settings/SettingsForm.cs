namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

/// <summary>The user's settings form: the ids of the chosen calendars.</summary>
public record SettingsForm(string[] CalendarList);
