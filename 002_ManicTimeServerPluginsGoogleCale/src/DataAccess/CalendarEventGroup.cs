using System.Drawing;

namespace ManicTime.Server.Plugins.GoogleCalendar.DataAccess;

/// <summary>A calendar's events, in the calendar's colour.</summary>
public record CalendarEventGroup(string Id, string Title, Color Color, CalendarEvent[] CalendarEvents);
