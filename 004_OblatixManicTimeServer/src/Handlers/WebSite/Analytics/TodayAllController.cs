/*
 * Gathers the data for a one-day overview of every tracked user. It reads the active-days report
 * for the 30 days ending on the chosen day and last-active times for the chosen team or users. It
 * also reads work-time settings, per-user presence and work-hour expectations, leaves on that day
 * and every leave type. Clients with a running stopwatch are added as well.
 * TodayAllViewModel.CreateFromResult combines all of this into the response.
 */
using Oblatix.ManicTime.Server.ClientStates;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;

[Route("ui-api/analytics/todayAll")]
public class TodayAllController : Controller
{
    private readonly ActiveDaysReport _activeDaysReport;
    private readonly AnalyticsService _analyticsService;
    private readonly LastActiveTimeReport _lastActiveTimeReport;
    private readonly ClientStateContainer _clientStateContainer;
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;

    public TodayAllController(
        ActiveDaysReport activeDaysReport,
        AnalyticsService analyticsService,
        LastActiveTimeReport lastActiveTimeReport,
        ClientStateContainer clientStateContainer,
        RangeServiceProvider rangeServiceProvider,
        GlobalAppSettings globalAppSettings,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase)
    {
        _activeDaysReport = activeDaysReport;
        _analyticsService = analyticsService;
        _lastActiveTimeReport = lastActiveTimeReport;
        _clientStateContainer = clientStateContainer;
        _rangeServiceProvider = rangeServiceProvider;
        _globalAppSettings = globalAppSettings;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
    }

    [Authorize]
    [HttpGet, Route("")]
    public async Task<object> Get(int? teamId, string[] userIds, string dayDate, CancellationToken cancellationToken)
    {
        // With no dayDate the view shows today.
        var toDate = string.IsNullOrEmpty(dayDate) ? Date.Today : dayDate.ToDate();
        // The window starts 30 days before the start of toDate, so a toDate on the 31st gives a
        // fromDate on the 1st of the same month.
        var fromDate = new Date(toDate.StartDateTime().AddDays(-30));

        // Only the date range and day grouping are given here; teamId and userIds reach only the
        // last-active-time query.
        var result = await _activeDaysReport.GetAsync(fromDate, toDate, null, null, GroupByUnit.Day, null, null, cancellationToken);

        var groupTypes = _analyticsService.GetActiveTimeReportGroupTypes();
        var reportQuery = await _analyticsService.CreateReportQueryAsync(groupTypes, teamId, userIds, cancellationToken);
        var lastActiveTimeQuery = _analyticsService.CreateGetLastActiveTimeQuery(GroupByUnit.Day, reportQuery);
        var lastActiveTimeResult = await _lastActiveTimeReport.GetAsync(lastActiveTimeQuery, cancellationToken);

        var settingSnapshot = _globalAppSettings.GetSnapshot();
        var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken);
        // Per-user expectations come from the same snapshot as the global work-time settings, so
        // both sets of values match.
        var expectedPresenceByUser = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(settingSnapshot);
        var expectedWorkHoursByUser = CustomWorkTimeSettingsHelper.GetExpectedWorkHoursByUser(settingSnapshot);

        var workTimeRequiredPresence = settingSnapshot.GetWorkTimeRequiredPresence();
        var workTimeExpectedWorkHours = settingSnapshot.GetWorkTimeExpectedWorkHours();

        // Leaves are fetched for toDate alone, with no user filter.
        var leaves = await _leaveService.GetAsync(new LeaveQuery(
            UserIds: null,
            FromDate: toDate.ToDateOnly(),
            ToDate: toDate.ToDateOnly()), cancellationToken).ConfigureAwait(false);

        var leaveTypes = await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // The required-presence start time is converted to seconds with the day-start shift, and
        // only client states with a stopwatch state are passed on.
        return TodayAllViewModel.CreateFromResult(toDate, result, lastActiveTimeResult, settingSnapshot.GetGeneralFirstDayOfWeek(), workTimeRequiredPresence.Enabled,
            workTimeRequiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(settingSnapshot.GetDayStartShift()), workTimeExpectedWorkHours.Hours,
            _clientStateContainer.GetAll().Where(a => a.StopwatchState is not null).ToArray(), rangeService, expectedPresenceByUser, expectedWorkHoursByUser, settingSnapshot.GetWorkTimeActiveTime().Source, leaves, leaveTypes);
    }
}
