/*
 * Serves attendance analytics over HTTP. Get returns summary rows with totals, and GetDetails
 * returns a per-day grid of users with their leave information. Both actions load the active-days
 * report with the same filters, turn from/to into dates and cast groupBy to GroupByUnit. In the
 * details path, leaves are expanded into per-date entries and users on leave that day are taken
 * out of the day's user list. The remaining users are classified as active, absent or none, and
 * the header totals are summed from the same item arrays that are returned.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Leave;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.WorkFreeDays;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;

/// <summary>
/// Both actions live under this prefix and carry [Authorize], so each request has a user whose id
/// is read from the request store.
/// </summary>
[Route("ui-api/analytics/attendance")]
public class AttendanceController : Controller
{
    private readonly ActiveDaysReport _activeDaysReport;
    private readonly WorkFreeDayService _workFreeDayService;
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly RequestStore _requestStore;
    private readonly LeaveControllerService _leaveControllerService;


    public AttendanceController(
        ActiveDaysReport activeDaysReport,
        WorkFreeDayService workFreeDayService,
        RangeServiceProvider rangeServiceProvider, GlobalAppSettings globalAppSettings, RequestStore requestStore, LeaveControllerService leaveControllerService)
    {
        _activeDaysReport = activeDaysReport;
        _workFreeDayService = workFreeDayService;
        _rangeServiceProvider = rangeServiceProvider;
        _globalAppSettings = globalAppSettings;
        _requestStore = requestStore;
        _leaveControllerService = leaveControllerService;
    }

    /// <summary>
    /// The report, the work-free dates and the workdays between the two dates are passed to
    /// AttendanceViewModelItem.CreateFromResult, and the header is then totalled from the items it
    /// returns.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("")]
    public async Task<object> Get(string from, string to, int? teamId, string[] userIds, int groupBy, string daysOfWeek, string hoursOfDay, string attendanceFilter, CancellationToken cancellationToken)
    {
        var fromDate = from.ToDate();
        var toDate = to.ToDate();
        var groupByUnit = (GroupByUnit)groupBy;

        var result = await _activeDaysReport.GetAsync(from, to, teamId, userIds, groupBy, daysOfWeek, hoursOfDay, cancellationToken);
        var workFreeDays = await _workFreeDayService.GetWorkFreeDatesAsync(cancellationToken);
        // The parse result is ignored, so a null, empty or non-numeric filter leaves
        // attendanceFilterValue at 0.
        int.TryParse(attendanceFilter, out var attendanceFilterValue);
        // CancellationToken.None is passed here, unlike in GetDetails, so aborting the request
        // does not cancel creating the range service.
        var rangeService = await _rangeServiceProvider.CreateAsync(CancellationToken.None);
        var items = await AttendanceViewModelItem.CreateFromResult(fromDate, toDate, result, workFreeDays, attendanceFilterValue, teamId, userIds, _requestStore.User.UserId, groupByUnit, _leaveControllerService, rangeService.GetWorkDays(fromDate, toDate, false)).ConfigureAwait(false);

        return new AttendanceViewModel(items);
    }

    [Authorize]
    [HttpGet]
    [Route("getDetails")]
    public async Task<object> GetDetails(string from, string to, int? teamId, string[] userIds, int groupBy, string daysOfWeek, string hoursOfDay, string attendanceFilter, bool singleUserDetails, CancellationToken cancellationToken)
    {
        var fromDate = from.ToDate();
        var toDate = to.ToDate();
        var groupByUnit = (GroupByUnit)groupBy;

        var result = await _activeDaysReport.GetAsync(from, to, teamId, userIds, groupBy, daysOfWeek, hoursOfDay, cancellationToken);
        // Only the Hours value is used. For example, 8 expected hours becomes 28800 seconds, the
        // threshold that marks an active user as over or under the limit.
        var expectedUserWorkSeconds = Convert.ToInt32(TimeSpan.FromHours(_globalAppSettings.GetSnapshot().GetWorkTimeExpectedWorkHours().Hours).TotalSeconds);
        // Filter 0 keeps active users, 1 keeps users with no activity, and 2 keeps neither but
        // exposes the leave breakdown. The single-user view bypasses all three.
        int.TryParse(attendanceFilter, out var attendanceFilterValue);

        var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);

        LeaveWithUserAndDateTime[] leaves = Array.Empty<LeaveWithUserAndDateTime>();

        // Leaves are only fetched when grouping is not by day, or for single-user details.
        // Otherwise the array stays empty, so nobody is removed as on leave and no leave types
        // appear.
        if (groupByUnit != GroupByUnit.Day || singleUserDetails)
        {
            leaves = await _leaveControllerService.GetForUsersAsync(teamId, userIds, _requestStore.User.UserId, groupByUnit, cancellationToken).ConfigureAwait(false);
        }

        return AttendanceDetailsViewModel.CreateFromResult(fromDate, toDate, result, expectedUserWorkSeconds, attendanceFilterValue, rangeService, leaves, singleUserDetails, _leaveControllerService);
    }
}

/// <summary>
/// Legend and header are both derived from the same day items, so they describe exactly what is in
/// Items.
/// </summary>
public class AttendanceDetailsViewModel
{
    public AttendanceViewModelHeader Header { get; set; }
    public AttendanceDetailsViewModelItem[] Items { get; set; }
    public AttendanceLegend Legend { get; set; }

    public static AttendanceDetailsViewModel CreateFromResult(Date fromDate, Date toDate, ActiveDaysResult activeDaysResult, int minActiveTimeInSeconds, int attendanceFilter, RangeService rangeService, LeaveWithUserAndDateTime[] leaves, bool isSingleUser, LeaveControllerService leaveControllerService)
    {
        var attendanceDetails = AttendanceDetailsViewModelItem.CreateFromResult(fromDate, toDate, activeDaysResult, minActiveTimeInSeconds, rangeService, leaves, attendanceFilter, isSingleUser);
        var legend = leaveControllerService.CreateAttendanceLegendData(attendanceDetails);

        return new AttendanceDetailsViewModel
        {
            Header = new AttendanceViewModelHeader(attendanceDetails),
            Items = attendanceDetails,
            Legend = legend
        };
    }
}

public class AttendanceUserViewModel
{
    public string DisplayName { get; set; }
    public AttendanceStatus AttendanceStatus { get; set; }
    public bool IsOverLimit { get; set; }
    public bool IsUnderLimit { get; set; }
}

public class AttendanceDetailsViewModelItem
{
    public DateTime Date { get; set; }
    public bool IsWorkFreeDay { get; set; }
    public bool IsWeekend { get; set; }
    /// <summary>
    /// Holds one slot per report group, in group order. A slot is null when that user is on leave
    /// that day or is excluded by the attendance filter.
    /// </summary>
    public AttendanceUserViewModel[] Users { get; set; }
    public LeaveTypeWithUsernames[] LeaveTypesWithUsers { get; set; }

    /// <summary>
    /// Maps result items by date
    /// </summary>
    public static AttendanceDetailsViewModelItem[] CreateFromResult(
        Date fromDate, Date toDate, ActiveDaysResult activeDaysResult, int minActiveTimeInSeconds,
        RangeService rangeService, LeaveWithUserAndDateTime[] leaves, int attendanceFilter, bool isSingleUser)
    {
        // Each leave is expanded into per-date entries within the requested range. These are
        // grouped by date, so each day finds its leaves in one lookup.
        var leavesByDates = leaves.SelectMany(a => LeavesByDate.CreateFromResult(a, rangeService, fromDate, toDate)).ToArray();
        var dateItems = leavesByDates.GroupBy(a => a.Date).ToArray();

        return rangeService.GetAllDays(fromDate, toDate, false)
            .Select(date =>
            {
                // GroupBy keys are unique, so SingleOrDefault finds at most one group per date.
                var leavesForDate = dateItems.SingleOrDefault(i => i.Key == date);
                // Leaves are grouped by leave type name, and entries whose type is null fall into
                // one group keyed by null.
                var leaveTypeWithUsers = GetLeaveTypesWithUsers(leavesForDate?.GroupBy(t => t.Type?.Name).ToArray());

                return new AttendanceDetailsViewModelItem()
                {
                    Date = date,
                    IsWorkFreeDay = rangeService.IsWorkFreeDay(date),
                    IsWeekend = rangeService.IsWeekend(date),
                    Users = leaveTypeWithUsers?.Length == 0 ? null : activeDaysResult.Groups
                        .Select(u =>
                        {
                            // A user is skipped for the day when their group name equals any leave
                            // display name recorded for that date.
                            if (leaveTypeWithUsers == null || !leaveTypeWithUsers.SelectMany(c => c.Usernames).Contains(u.GroupName))
                            {
                                return CreateAttendanceUser(minActiveTimeInSeconds, u, date, attendanceFilter, isSingleUser);
                            }
                            return null;
                        })
                        .ToArray(),
                    LeaveTypesWithUsers = attendanceFilter == 2 || isSingleUser ? leaveTypeWithUsers : null
                };
            }).ToArray();
    }

    /// <summary>
    /// Returns null when the attendance filter excludes this user's case; the single-user view
    /// always returns a user.
    /// </summary>
    private static AttendanceUserViewModel CreateAttendanceUser(
        int minActiveTimeInSeconds,
        ActiveDaysGroupViewModel group, DateTime date, int attendanceFilter, bool isSingleUser)
    {
        // Expects at most one active-day entry per date; a duplicate makes SingleOrDefault throw.
        var dayItem = group.ActiveDays.SingleOrDefault(i => i.Day.StartDateTime() == date);

        if (dayItem == null)
        {
            if (attendanceFilter != 1 && !isSingleUser)
            {
                return null;
            }

            // Absent is only given between the group's first activity and today. Days before the
            // user started, or days in the future, get None and are not counted as absences.
            return new AttendanceUserViewModel
            {
                DisplayName = group.GroupName,
                AttendanceStatus =
                group.FirstActivityDate <= date && date <= DateTime.Today
                ? AttendanceStatus.Absent
                : AttendanceStatus.None,
                IsOverLimit = false,
                IsUnderLimit = false
            };
        }

        if (attendanceFilter != 0 && !isSingleUser)
        {
            return null;
        }

        var activeSeconds = RangeService.GetDuration(
                Convert.ToInt32(dayItem.ActiveAverageStartTime.TotalSeconds),
                Convert.ToInt32(dayItem.ActiveAverageEndTime.TotalSeconds));

        // The comparison is inclusive. With a 28800-second threshold, 28800 active seconds is over
        // the limit and 28799 is under.
        var isOverLimit = activeSeconds >= minActiveTimeInSeconds;
        var isUnderLimit = !isOverLimit;

        return new AttendanceUserViewModel
        {
            DisplayName = group.GroupName,
            AttendanceStatus = AttendanceStatus.Active,
            IsOverLimit = isOverLimit,
            IsUnderLimit = isUnderLimit
        };
    }

    /// <summary>
    /// Returns null for null or empty input. Otherwise it builds one entry per type name, listing
    /// only entries whose colour matches the first entry's colour.
    /// </summary>
    private static LeaveTypeWithUsernames[] GetLeaveTypesWithUsers(IGrouping<string, LeavesByDate>[] leavesItems)
    {
        var leaveTypeWithUsers = new List<LeaveTypeWithUsernames>();

        if (leavesItems == null || !leavesItems.Any())
        {
            return null;
        }

        foreach (var group in leavesItems)
        {
            // Groups from GroupBy are never empty, so First does not throw.
            var one = group.First();

            leaveTypeWithUsers.Add(new LeaveTypeWithUsernames(one.Type, group.Where(i => i.Type?.Color == one.Type?.Color).Select(r => r.DisplayName).ToArray()));
        }

        return leaveTypeWithUsers.ToArray();
    }
}

public class AttendanceViewModel
{
    public AttendanceViewModelItem[] Items { get; set; }

    public AttendanceViewModelHeader Header { get; set; }

    public AttendanceViewModel(AttendanceViewModelItem[] items)
    {
        Items = items;
        Header = new(items);
    }
}

public class AttendanceViewModelHeader
{
    public int TotalWorkdays { get; set; }
    public int TotalActiveWorkdays { get; set; }
    public int TotalAbsentWorkdays { get; set; }
    public int TotalActiveWorkFreeDays { get; set; }
    public int TotalLeaveDays { get; set; }
    /// <summary>
    /// For example, 20 workdays with 15 active gives 75.0. Zero workdays gives null instead of
    /// dividing by zero.
    /// </summary>
    public double? PercentWorkdaysWorked => TotalWorkdays > 0
        ? (double)TotalActiveWorkdays / TotalWorkdays * 100
        : null;

    public AttendanceViewModelHeader(AttendanceViewModelItem[] items)
    {
        TotalWorkdays = items.Sum(a => a.TotalWorkdayCount);
        TotalActiveWorkdays = items.Sum(a => a.ActiveWorkdayCount);
        TotalAbsentWorkdays = items.Sum(a => a.AbsentWorkdayCount);
        TotalActiveWorkFreeDays = items.Sum(a => a.ActiveWorkFreeDayCount);
        TotalLeaveDays = items.Sum(a => a.LeaveWorkdaysCount);
    }

    /// <summary>
    /// Counts are per user-day. A day counts as a workday only when it is neither a weekend nor
    /// work-free.
    /// </summary>
    public AttendanceViewModelHeader(AttendanceDetailsViewModelItem[] items)
    {
        // Null slots are counted too, so users on leave or filtered out still add to the workday
        // total. Three groups on one weekday add 3.
        TotalWorkdays = items.Sum(a => a.Users.Count(c => !a.IsWeekend && !a.IsWorkFreeDay));
        TotalActiveWorkdays = items.Sum(a => a.Users.Count(c => !a.IsWeekend && !a.IsWorkFreeDay && c?.AttendanceStatus == AttendanceStatus.Active));
        TotalAbsentWorkdays = items.Sum(a => a.Users.Count(u =>
            {
                // A user listed under any leave type for that day is not counted as absent, even
                // when their status is Absent.
                return !a.IsWeekend && !a.IsWorkFreeDay && u?.AttendanceStatus == AttendanceStatus.Absent &&
                    (a.LeaveTypesWithUsers == null || !a.LeaveTypesWithUsers.Any(c => c.Usernames?.Contains(u.DisplayName) == true));
            }));
        // Active users on weekends or work-free days are counted here instead of in the workday
        // totals.
        TotalActiveWorkFreeDays = items.Sum(a => (a.IsWeekend || a.IsWorkFreeDay) && a.Users != null ? a.Users.Count(c => c?.AttendanceStatus == AttendanceStatus.Active) : 0);
        // Each username listed under a leave type on a workday counts as one leave day.
        TotalLeaveDays = items.Where(a => !a.IsWeekend && !a.IsWorkFreeDay).Sum(a => a.LeaveTypesWithUsers?.Sum(d => d.Usernames?.Length ?? 0) ?? 0);
    }
}
