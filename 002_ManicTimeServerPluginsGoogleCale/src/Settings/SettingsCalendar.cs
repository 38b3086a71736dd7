/*
 * Builds a calendar settings entry from a Calendar by copying its id, summary, color and
 * description, and marks the entry checked.
 */
using ManicTime.Server.Plugins.GoogleCalendar.DataAccess;

namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

public record SettingsCalendar(string Id, string Summary, string BackgroundColor, string Description, bool IsChecked)
{
    public static SettingsCalendar CreateFromCalendar(Calendar calendar) =>
        new(calendar.Id, calendar.Summary, calendar.BackgroundColor, calendar.Description, true);
}
