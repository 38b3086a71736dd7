/*
 * Groups calendar events under an id, a title and a display color.
 */
using System.Drawing;

namespace ManicTime.Server.Plugins.GoogleCalendar.DataAccess;

public record CalendarEventGroup(string Id, string Title, Color Color, CalendarEvent[] CalendarEvents);
