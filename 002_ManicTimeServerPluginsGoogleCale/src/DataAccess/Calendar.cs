/*
 * Holds identifying and display fields for one Google calendar.
 */
namespace ManicTime.Server.Plugins.GoogleCalendar.DataAccess;

public record Calendar(string Id, string Summary, string BackgroundColor, string Description);
