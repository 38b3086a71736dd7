/*
 * Builds the personal dashboard's work history: one entry per day, plus weekly and monthly totals
 * summed from those day entries. Leave days come from the leave list and carry the leave type with
 * zero work time. Every other day from fromDate through toDate adds up work time and expected time
 * from that day's active-time rows. Weeks and months are then grouped from the combined day list,
 * and any group whose summed expected time is zero is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;

public class PersonalDashboardWorkHistoryViewModel
{
    public DateTime From { get; private set; }
    public DateTime To { get; private set; }
    public PersonalDashboardWorkHistoryDayViewModel[] Days { get; private set; }
    public PersonalDashboardWorkHistoryGroupViewModel[] Weeks { get; private set; }
    public PersonalDashboardWorkHistoryGroupViewModel[] Months { get; private set; }

    public PersonalDashboardWorkHistoryViewModel(
        DateTime from,
        DateTime to,
        PersonalDashboardWorkHistoryDayViewModel[] days,
        PersonalDashboardWorkHistoryGroupViewModel[] weeks, PersonalDashboardWorkHistoryGroupViewModel[] months)
    {
        From = from;
        To = to;
        Days = days;
        Weeks = weeks;
        Months = months;
    }

    /// <summary>
    /// endDate only sets the model's To value; the days listed always span fromDate through toDate.
    /// </summary>
    public static PersonalDashboardWorkHistoryViewModel CreateFromResult(
        Shared.Date fromDate,
        Shared.Date toDate,
        Shared.Date endDate,
        GetActiveTimeDay[] activeDays,
        RangeService rangeService,
        DayOfWeek firstDayOfWeek,
        double? expectedUserWorkHours,
        Dictionary<int, int> expectedWorkHoursByUser,
        ActiveTimeSource activeTimeSource,
        Leave.LeavesByDate[] leaves,
        DateTime? firstActivityDate
    )
    {
        // Turns configured hours into whole seconds, e.g. 7.5 hours gives 27000; with no hours
        // configured it stays 0.
        var expectedUserWorkHoursInSeconds = !expectedUserWorkHours.HasValue
            ? 0
            : Convert.ToInt32(TimeSpan.FromHours(expectedUserWorkHours.Value).TotalSeconds);
        var days = fromDate.Through(toDate).ToArray();

        // Leave days go in first with zero work, expected and overtime. They are flagged as before
        // first activity when their date is earlier than firstActivityDate.
        var daysViewModel = leaves.Select(a =>
            new PersonalDashboardWorkHistoryDayViewModel(
                a.Date, rangeService.IsWorkFreeDay(a.Date),
                rangeService.IsWeekend(a.Date),
                0,
                0, 0,
                expectedUserWorkHours.HasValue,
                a.Type,
                firstActivityDate.HasValue && a.Date < firstActivityDate.Value)).ToList();
        
        // Days with leave are skipped here by comparing dates only, so time parts on leave dates
        // don't matter. Because these days are appended after the leave days, Days is not sorted
        // by date.
        daysViewModel.AddRange(
            days
                .Where(a => leaves.All(c => DateOnly.FromDateTime(c.Date) != a.ToDateOnly()))
                .Select(day =>
                {
                    // One day can have several active-time rows, and their totals are summed.
                    var activeDay = activeDays.Where(r => r.Day == day).ToArray();
                    var totalWorkTimeInSeconds = activeDay
                        .Sum(u => RangeService.GetTotalWorkTime(u, activeTimeSource));
                    // Expected time is counted only on work days and only when hours are
                    // configured; each row contributes through RangeService using the per-user
                    // dictionary.
                    var expectedUserWorkHoursByActiveUsers = rangeService.IsWorkDay(day) && expectedUserWorkHours != null
                        ? activeDay.Sum(x =>
                            RangeService.GetExpectedUserWorkHoursByActiveUsers(x, expectedUserWorkHoursInSeconds, expectedWorkHoursByUser))
                        : 0;

                    // For example, 30000 seconds worked against 27000 expected gives 3000; a
                    // shortfall gives a negative value.
                    int overtime = !expectedUserWorkHours.HasValue
                        ? 0
                        : totalWorkTimeInSeconds - expectedUserWorkHoursByActiveUsers;
                    // A day is flagged as before first activity only when its start is earlier
                    // than one day before firstActivityDate.
                    return new PersonalDashboardWorkHistoryDayViewModel(
                        day.StartDateTime(),
                        rangeService.IsWorkFreeDay(day),
                        rangeService.IsWeekend(day),
                        totalWorkTimeInSeconds,
                        expectedUserWorkHoursByActiveUsers,
                        overtime,
                        expectedUserWorkHours.HasValue,
                        null,
                        firstActivityDate.HasValue && day.StartDateTime() < firstActivityDate.Value.AddDays(-1));
                }));


        // Each month runs from its first day to its last: a group keyed on March 1 ends at April 1
        // minus one day, March 31.
        var months = daysViewModel.GroupBy(a => new Shared.Date(a.Date).MonthStartDate())
            .ToDictionary(a => a.Key, a => a.ToArray())
            .Select(a =>
            {
                var totalWorkTimeInSeconds = a.Value.Sum(t => t.WorkTime);
                var overtime = a.Value.Sum(t => t.Overtime);
                var expectedWorkTime = a.Value.Sum(t => t.ExpectedWorkTime);
                // With no expected hours, a month counts as fine if any of its days has the Ok
                // history type; otherwise its total work must reach its expected time.
                var isMonthOk = !expectedUserWorkHours.HasValue
                    ? a.Value.Any(y => y.WorkHistoryType == PersonalDashboardWorkHistoryType.Ok)
                    : totalWorkTimeInSeconds >= expectedWorkTime;
                return new PersonalDashboardWorkHistoryGroupViewModel(
                    a.Key.StartDateTime(), a.Key.StartDateTime().AddMonths(1).AddDays(-1),
                    totalWorkTimeInSeconds,
                    expectedWorkTime, overtime, isMonthOk);
            }).Where(a => a.ExpectedWorkTime > 0)
            .ToArray();

        // Weeks are keyed on the week start for firstDayOfWeek and end six days later. They follow
        // the same totals and Ok rule as months.
        var weeks = daysViewModel.GroupBy(a => new Shared.Date(a.Date).WeekStartDate(firstDayOfWeek))
            .ToDictionary(a => a.Key, a => a.ToArray())
            .Select(a =>
            {
                var totalWorkTimeInSeconds = a.Value.Sum(t => t.WorkTime);
                var overtime = a.Value.Sum(t => t.Overtime);
                var expectedWorkTime = a.Value.Sum(t => t.ExpectedWorkTime);
                var isWeekOk = !expectedUserWorkHours.HasValue
                    ? a.Value.Any(y => y.WorkHistoryType == PersonalDashboardWorkHistoryType.Ok)
                    : totalWorkTimeInSeconds >= expectedWorkTime;
                return new PersonalDashboardWorkHistoryGroupViewModel(
                    a.Key.StartDateTime(), a.Key.StartDateTime().AddDays(6),
                    totalWorkTimeInSeconds, expectedWorkTime, overtime, isWeekOk
                );
            }).Where(a => a.ExpectedWorkTime > 0)
            .ToArray();
        // Leave-free days and leave days end up together in Days in the order they were built.
        return new PersonalDashboardWorkHistoryViewModel(
            fromDate.StartDateTime(),
            endDate.StartDateTime(),
            daysViewModel.ToArray(),
            weeks,
            months);
    }
}
