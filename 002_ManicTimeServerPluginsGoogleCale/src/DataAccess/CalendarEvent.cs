using Google.Apis.Calendar.v3.Data;

namespace ManicTime.Server.Plugins.GoogleCalendar.DataAccess;

/// <summary>An event, its times at the viewer's offset from UTC.</summary>
public record CalendarEvent(string Id, string Summary, string Description, DateTimeOffset StartTime, DateTimeOffset EndTime)
{
    public static CalendarEvent FromGoogleEvent(Event googleEvent, TimeSpan timezoneOffset) =>
        new(googleEvent.Id, googleEvent.Summary, googleEvent.Description,
            ToTime(googleEvent.Start, timezoneOffset), ToTime(googleEvent.End, timezoneOffset));

    /// <summary>An all-day event's date is a day of the viewer's calendar.</summary>
    private static DateTimeOffset ToTime(EventDateTime time, TimeSpan timezoneOffset) =>
        time.Date != null
            ? new DateTimeOffset(DateTime.Parse(time.Date, System.Globalization.CultureInfo.InvariantCulture), timezoneOffset)
            : time.DateTimeDateTimeOffset!.Value.ToOffset(timezoneOffset);
}
