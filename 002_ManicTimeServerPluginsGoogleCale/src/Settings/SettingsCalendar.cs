using ManicTime.Server.Plugins.GoogleCalendar.DataAccess;

namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

/// <summary>A calendar in the user's settings form.</summary>
public record SettingsCalendar(string Id, string Summary, string BackgroundColor, string Description, bool IsChecked)
{
    /// <summary>Checked: with nothing chosen every calendar is read.</summary>
    public static SettingsCalendar CreateFromCalendar(Calendar calendar) =>
        new(calendar.Id, calendar.Summary, calendar.BackgroundColor, calendar.Description, true);
}
