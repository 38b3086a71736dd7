/*
 * Reads calendars and their events from Google Calendar using an access token from
 * ServerAuthenticationService. Every public call first gets credentials, then builds a
 * CalendarService that wraps that token. The first event query also loads Google's calendar color
 * palette once and keeps it in a field for later calls on the same instance. Event queries shift
 * the local time window to UTC for the request. Results are shifted back and grouped per calendar
 * with its background color.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using ManicTime.Server.Plugins.GoogleCalendar.Authentication;

namespace ManicTime.Server.Plugins.GoogleCalendar.DataAccess;

public class DataAccessApi
{
    private readonly ServerAuthenticationService _serverAuthenticationService;
    private readonly Google.Apis.Http.IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// This field stays null until the first GetCalendarEventsAsync call fills it with the palette
    /// keyed by color id.
    /// </summary>
    private IDictionary<string, ColorDefinition>? _calendarColors;

    public DataAccessApi(ServerAuthenticationService serverAuthenticationService, Google.Apis.Http.IHttpClientFactory httpClientFactory = null)
    {
        _serverAuthenticationService = serverAuthenticationService;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<CalendarEventGroup[]> GetCalendarEventsAsync(DateTime from, DateTime to, string[]? calendarIds, TimeSpan timezoneOffset)
    {
        var credentials = await _serverAuthenticationService
            .EnsureAuthenticatedAsync()
            .ConfigureAwait(false);

        if (_calendarColors == null)
        {
            await LoadColorsAsync(credentials.AccessToken);
        }
            
        using var service = new CalendarService(new BaseClientService.Initializer()
        {
            HttpClientInitializer = GoogleCredential.FromAccessToken(credentials.AccessToken),
            HttpClientFactory = _httpClientFactory,
            ApplicationName = "ManicTime Web"
        });

        var calendarList = (await service.CalendarList.List().ExecuteAsync()).Items;
        // A null calendarIds includes every calendar in the user's list. An empty array includes
        // none.
        var calendars = calendarList.Where(c => calendarIds == null || calendarIds.Contains(c.Id));

        var eventGroups = new List<CalendarEventGroup>();
        
        foreach (var calendar in calendars)
        {
            // Subtracting the offset turns local bounds into UTC. For example, 09:00 with a +02:00
            // offset becomes 07:00 UTC. The DateTime is then marked as UTC for the request.
            var calendarEvents = await GetCalendarEventsAsync(service, calendar.Id, DateTime.SpecifyKind(from - timezoneOffset, DateTimeKind.Utc),
                DateTime.SpecifyKind(to - timezoneOffset, DateTimeKind.Utc));
            // Each calendar's ColorId is looked up in the cached palette for its background color,
            // converted by ColorHelper.ToRgb.
            var eventGroup = new CalendarEventGroup(calendar.Id, calendar.Summary, ColorHelper.ToRgb(_calendarColors[calendar.ColorId].Background),
                calendarEvents.Items.Select(x => CalendarEvent.FromGoogleEvent(x, timezoneOffset))
                    .Where(x => x.EndTime.DateTime > from && x.StartTime.DateTime < to).ToArray());
                
            eventGroups.Add(eventGroup);
        }

        return eventGroups.ToArray();
    }
        
    public async Task<Calendar[]> GetCalendarList()
    {
        var credentials = await _serverAuthenticationService
            .EnsureAuthenticatedAsync()
            .ConfigureAwait(false);
            
        using var service = new CalendarService(new BaseClientService.Initializer()
        {
            HttpClientInitializer = GoogleCredential.FromAccessToken(credentials.AccessToken),
            HttpClientFactory = _httpClientFactory,
            ApplicationName = "ManicTime Web"
        });

        // Only the four fields in Calendar are copied from each calendar list entry.
        return (await service.CalendarList.List().ExecuteAsync()).Items.Select(i => new Calendar(i.Id, i.Summary, i.BackgroundColor, i.Description)).ToArray();
    }

    private async Task LoadColorsAsync(string accessToken)
    {
        using var service = new CalendarService(new BaseClientService.Initializer()
        {
            HttpClientInitializer = GoogleCredential.FromAccessToken(accessToken),
            HttpClientFactory = _httpClientFactory,
            ApplicationName = "ManicTime Web"
        });

        var colors = await service.Colors.Get().ExecuteAsync();
        // Only the calendar part of the palette is kept. Event colors are not stored.
        _calendarColors = colors.Calendar;
    }

    private Task<Events> GetCalendarEventsAsync(CalendarService service, string calendarId, DateTime from, DateTime to) 
    {
        var listRequest = service.Events.List(calendarId);
        
        listRequest.TimeMin = from;
        listRequest.TimeMax = to;
        // With SingleEvents set, the Calendar API returns each occurrence of a recurring event as
        // its own instance rather than the series definition.
        listRequest.SingleEvents = true;

        return listRequest.ExecuteAsync();
    }

    private System.Drawing.Color FromArgb(int argbValue)
    {
        var c = System.Drawing.Color.FromArgb(argbValue);
        // Rebuilding from the channels gives a color with the same alpha, red, green and blue as
        // the packed value.
        return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
    }
}
