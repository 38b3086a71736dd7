/*
 * Converts a Google Calendar event into a record whose start and end carry the given offset.
 */
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.Server.Plugins.GoogleCalendar.DataAccess;

public record CalendarEvent(string Id, string Summary, string Description, DateTimeOffset StartTime, DateTimeOffset EndTime)
{
    public static CalendarEvent FromGoogleEvent(Event googleEvent, TimeSpan timezoneOffset) =>
        new(googleEvent.Id, googleEvent.Summary, googleEvent.Description,
            ToTime(googleEvent.Start, timezoneOffset), ToTime(googleEvent.End, timezoneOffset));

    /// <summary>
    /// An all-day entry has Date set and becomes midnight of that day at the offset. A timed entry
    /// keeps its instant, so 10:00 UTC with a +02:00 offset becomes 12:00+02:00.
    /// </summary>
    private static DateTimeOffset ToTime(EventDateTime time, TimeSpan timezoneOffset) =>
        time.Date != null
            ? new DateTimeOffset(DateTime.Parse(time.Date, System.Globalization.CultureInfo.InvariantCulture), timezoneOffset)
            : time.DateTimeDateTimeOffset!.Value.ToOffset(timezoneOffset);
}
