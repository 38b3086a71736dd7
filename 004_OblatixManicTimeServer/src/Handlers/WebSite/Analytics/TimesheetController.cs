/*
 * Serves timesheet reports and stores saved timesheet definitions for the signed-in user. Get
 * parses the query-string options into column, totals and rounding settings. It builds a report
 * query for the chosen team or users and streams each timeline's activities through an optional
 * filter into one shared tree builder. Rounding is applied only after every timeline has been
 * read, and the tree is then rendered to text. GetElapsedSecondsForDate supplies the builder with
 * a per-date seconds function that applies the day-start shift and an optional hours-of-day
 * window.
 */
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.Tokens;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.TimeSheet;
using Oblatix.ManicTime.Shared.Timesheets;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;

[Route("ui-api/analytics/timesheet")]
public class TimesheetController : Controller
{
    private readonly TimeSheetActivityReader _timeSheetActivityReader;
    private readonly MTGrammarWrapper _queryParser;
    private readonly ITimesheetDatabase _timesheetDatabase;
    private readonly AnalyticsService _analyticsService;
    private readonly RequestStore _requestStore;
    private readonly IAuthorizer _authorizer;
    private readonly IUserDatabase _userDatabase;
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<TimesheetController> _logger;

    public TimesheetController(
        TimeSheetActivityReader timeSheetActivityReader,
        MTGrammarWrapper queryParser,
        ITimesheetDatabase timesheetDatabase,
        AnalyticsService analyticsService,
        RequestStore requestStore,
        IAuthorizer authorizer,
        IUserDatabase userDatabase,
        ITimelineService timelineService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        GlobalAppSettings globalAppSettings,
        ILogger<TimesheetController> logger)
    {
        _timeSheetActivityReader = timeSheetActivityReader;
        _queryParser = queryParser;
        _timesheetDatabase = timesheetDatabase;
        _analyticsService = analyticsService;
        _requestStore = requestStore;
        _authorizer = authorizer;
        _userDatabase = userDatabase;
        _timelineService = timelineService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
    }

    /// <summary>
    /// Parameters arrive from the query string; type is not used by this method.
    /// </summary>
    [Authorize]
    [HttpGet, Route("")]
    public async Task<object> Get(
        int type,
        string from,
        string to,
        int? teamId,
        string[] userIds,
        int totalBy,
        string groupBy,
        bool includeNotes,
        bool enableRounding,
        bool neverRoundToZero,
        double roundAccuracyInSeconds,
        int roundType,
        string filter,
        string daysOfWeek,
        string hoursOfDay,
        bool onlyBillable,
        CancellationToken cancellationToken)
    {
        // One settings snapshot is taken up front so every step of the request sees the same
        // day-start shift and first day of week.
        var globalAppSettingSnapshot = _globalAppSettings.GetSnapshot();
        var dayStartShift = globalAppSettingSnapshot.GetDayStartShift();

        var fromDate = from.ToDate();
        var toDate = to.ToDate();

        // These casts do not validate, so an unknown number becomes an undefined enum value.
        var totalByColumn = (TotalType)totalBy;
        var roundingType = (RoundingOption)roundType;

        // A groupBy of "2,0" becomes two ColumnType values in that order; an empty or non-numeric
        // part makes int.Parse throw, and a null groupBy throws.
        var columnTypes = groupBy
            .Split(',')
            .Select(int.Parse)
            .Cast<ColumnType>()
            .ToArray();

        // The join keeps the order requested in groupBy, drops ids with no entry in
        // ColumnOptions.Columns, and yields a repeated id's option again.
        var columnOptions = columnTypes.Join(
                    ColumnOptions.Columns,
            a => a,
            a => a.ColumnType,
            (a, c) => c).ToArray();

        // Totals columns span from the start of fromDate to the start of toDate, while activities
        // are read up to the end of toDate.
        var totalsGenerator = new TotalsColumnGenerator(globalAppSettingSnapshot.GetGeneralFirstDayOfWeek(), totalByColumn, fromDate.StartDateTime(), toDate.StartDateTime(), AnalyticsService.ParseDaysOfWeek(daysOfWeek));


        // The builder calls the returned delegate to compute each activity's seconds on a given
        // date, so the hours-of-day window is applied there.
        var timeSheetTreeBuilder = new TimeSheetTreeBuilder(columnOptions, includeNotes, totalsGenerator, dayStartShift,
            GetElapsedSecondsForDate(AnalyticsService.ParseHoursOfDayRange(hoursOfDay), dayStartShift));

        var reportQuery = await _analyticsService.CreateReportQueryAsync(ReportGroupType.TimesheetExport, teamId, userIds, cancellationToken);
        // With no filter the matcher stays null and every enumerated activity is added.
        var matcher = string.IsNullOrEmpty(filter) ? null : new QueryToActivityMatcher(_queryParser, filter);

        foreach (var commonTimeline in reportQuery.Timelines)
        {
            _logger.LogDebug("Getting timeline data for timeline '{timelineKey}'", commonTimeline.TimelineKey);

            var users = await _userDatabase.GetUsersAsync(cancellationToken, commonTimeline.Owner.UserId);
            // Single throws if the owner lookup returns no user or more than one.
            var user = users.Single();
            var timeline = await _timelineService.GetTimelineAsync(commonTimeline.TimelineKey, cancellationToken);
            var environment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);

            var activityCount = 0;
            var matchCount = 0;

            // The callback runs once per activity; the two counters feed only the debug log below.
            await _timeSheetActivityReader.EnumerateActivitiesAsync(user, timeline, environment, fromDate.StartDateTime(), toDate.EndDateTime(), onlyBillable, dayStartShift, a =>
            {
                activityCount++;

                if (matcher is null || matcher.IsSatisfiedBy(a))
                {
                    matchCount++;

                    timeSheetTreeBuilder.AddActivity(a);
                }
            }, cancellationToken);

            _logger.LogDebug("Enumerated {activityCount} activities and matched {matchCount} activities for timeline " + "'{timelineKey}'", activityCount, matchCount, commonTimeline.TimelineKey);
        }

        // Rounding runs once after all timelines are added; the accuracy is truncated to whole
        // seconds, so 90.9 becomes 90.
        timeSheetTreeBuilder.UpdateRoundedTotals(new TimeSheetRounding(enableRounding, (int)roundAccuracyInSeconds, roundingType, neverRoundToZero));

        var nodes = timeSheetTreeBuilder.GetTreeList();

        // An empty tree gives a null response instead of text; the fourth argument turns totals
        // columns on unless totalBy is None.
        return nodes.Any()
            ? TimeSheetToText.GetText(nodes, timeSheetTreeBuilder.GetColumnNames(), totalsGenerator.GetTotalsHeaderNames(), totalByColumn != TotalType.None, includeNotes)
            : null;

    }

    [Authorize]
    [HttpGet, Route("getSavedTimesheets")]
    public async Task<Timesheet[]> GetSavedTimesheets(CancellationToken cancellationToken)
    {
        // Only timesheets whose owner id matches the requesting user are returned.
        return await _timesheetDatabase.GetAllByOwnerIdAsync(_requestStore.User.UserId, cancellationToken);
    }

    [Authorize]
    [HttpPost, Route("saveTimesheet")]
    public async Task<Timesheet> SaveTimesheet([FromBody] Timesheet timesheet)
    {
        // When the authorizer grants ModifyNotAllowed, the save is skipped and null is returned.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            return null;

        // The stored timesheet takes its owner id from the request's user, not from the posted
        // body.
        return await _timesheetDatabase.SaveAsync(timesheet.WithOwnerId(_requestStore.User.UserId), CancellationToken.None);
    }

    [Authorize()]
    [HttpPost, Route("deleteTimesheet")]
    public async Task DeleteTimesheet(int timesheetId)
    {
        // The same ModifyNotAllowed check as saving; when granted, nothing is deleted.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            return;

        await _timesheetDatabase.DeleteAsync(timesheetId, CancellationToken.None);
    }

    /// <summary>
    /// The window bounds are shifted once here, and the returned closure reuses them for every
    /// activity and date.
    /// </summary>
    private Func<TimeSheetActivity, DateTime, int> GetElapsedSecondsForDate(int[] hoursOfDayRange, int dayStartShift)
    {
        var fromHour = 0;
        var toHour = 0;

        if (hoursOfDayRange is not null)
        {
            // The range must hold at least two entries; with hoursOfDay 9 to 17 and a shift of 4,
            // fromHour is 5 and toHour is 13.
            fromHour = hoursOfDayRange[0] - dayStartShift;
            toHour = hoursOfDayRange[1] - dayStartShift;
        }

        return (activity, date) =>
        {
            // Shifting back by dayStartShift lines a shifted day up with its calendar date, so
            // with a shift of 4 an activity from 08:00 to 10:00 becomes 04:00 to 06:00.
            var adjustedStart = activity.StartTime.AddHours(-dayStartShift);
            var adjustedEnd = activity.EndTime.AddHours(-dayStartShift);

            // Without a window, the whole shifted activity is measured against the date.
            if (hoursOfDayRange is null)
                return Convert.ToInt32(date.GetDateDuration(adjustedStart.DateTime, adjustedEnd.DateTime).TotalSeconds);

            // Continuing the example, the window on that date runs from 05:00 to 13:00.
            var startBoundary = date.AddHours(fromHour);
            var endBoundary = date.AddHours(toHour);

            // Check if activity is outside the hour range entirely
            if (adjustedStart.DateTime >= endBoundary || adjustedEnd.DateTime <= startBoundary)
                return 0;

            // Trim activity to the hour range boundaries
            var trimmedStart = startBoundary > adjustedStart.DateTime ? startBoundary : adjustedStart.DateTime;
            // The 04:00 to 06:00 activity is trimmed to 05:00 to 06:00 before it is measured.
            var trimmedEnd = endBoundary < adjustedEnd.DateTime ? endBoundary : adjustedEnd.DateTime;

            // Convert.ToInt32 rounds to the nearest whole second, with ties going to the even
            // number, unlike the truncating casts above.
            return Convert.ToInt32(date.GetDateDuration(trimmedStart, trimmedEnd).TotalSeconds);
        };
    }
}
