/*
 * Builds a dashboard summary of user activity over a date range from an ActiveDaysResult, with
 * each group in the result treated as one user. CreateFromResult takes the day sets from
 * RangeService and counts users and user-days. It then totals required versus actual work time and
 * builds per-user lists of late-arrival, early-leave and short days. It also fills totals and
 * averages of active time, away time and interruptions, then calls SetTopAchievers and builds the
 * chart data. The expression-bodied properties derive counts and percentages from the stored
 * values each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    public class DashboardViewModel
    {
        public int? AvgStartTime { get; set; }

        public int? AvgEndTime { get; set; }

        public int NoOfAllUsers { get; set; }

        public int NoOfActiveUsers { get; set; }

        public string[] InactiveUsers { get; set; }

        public int NoOfOutOfRangeUsers { get; set; }

        public DateTime[] WorkTotalDays { get; set; }

        public DateTime[] WorkFreeDays { get; set; }

        public DateTime[] WeekendDays { get; set; }

        public int NoOfWorkDaysWorked { get; set; }

        public int NoOfWorkDaysNotWorked { get; set; }

        public int NoOfWorkFreeDaysWorked { get; set; }

        public int ExpectedUserWorkHoursInSeconds { get; set; }

        public int RequiredPresenceFromInSeconds { get; set; }

        public int RequiredPresenceToInSeconds { get; set; }

        public long? RequiredWorkTime { get; set; }

        public long? ActualWorkTime { get; set; }

        public long? ActualWorkTimeOnWorkFreeDays { get; set; }

        public UserNoOfDays[] LateArrivalDaysByUsers { get; set; }

        public UserNoOfDays[] EarlyLeaveDaysByUsers { get; set; }

        public UserNoOfDays[] WorkedLessThanRequiredTimeDaysByUsers { get; set; }

        public int? AvgActive { get; set; }

        public long? TotalActive { get; set; }

        public int? AvgAway { get; set; }

        public long? TotalAway { get; set; }

        public int? TotalNoOfInteruptions { get; set; }

        public double? AvgNoOfInteruptions { get; set; }

        public long? OvertimeOnWorkDays { get; set; }

        public long? OvertimeOnWorkFreeDays { get; set; }

        /// <summary>
        /// Percentage of counted users with activity in the range, e.g. 3 active of 4 gives 75;
        /// null when no user is counted instead of dividing by zero.
        /// </summary>
        public double? PercentActiveUsers => NoOfAllUsers > 0 ? NoOfActiveUsers / (double)NoOfAllUsers * 100 : null;

        /// <summary>
        /// Share of scheduled user-workdays actually worked, e.g. 18 worked and 2 not worked gives
        /// 90; null when both counts are zero.
        /// </summary>
        public double? PercentWorkdaysWorked => NoOfWorkDaysWorked + NoOfWorkDaysNotWorked > 0 ? NoOfWorkDaysWorked / (double)(NoOfWorkDaysWorked + NoOfWorkDaysNotWorked) * 100 : null;

        /// <summary>
        /// Reports 100 when no expected hours were given, and null when RequiredWorkTime is 0.
        /// Work-free-day time is added to the numerator, so actual 30h plus 2h on a holiday against
        /// 32h required gives 100. A null in any operand makes the result null.
        /// </summary>
        public double? PercentHoursWorked => ExpectedUserWorkHoursInSeconds > 0
            ? RequiredWorkTime != 0 ? ((ActualWorkTime + ActualWorkTimeOnWorkFreeDays) / (double?)RequiredWorkTime) * 100 : null
            : 100;

        /// <summary>
        /// Nullable addition, so the sum is null if either part is null.
        /// </summary>
        public long? Overtime => OvertimeOnWorkDays + OvertimeOnWorkFreeDays;

        /// <summary>
        /// The lists only hold users with at least one counted day, so these counts are users
        /// affected and the sums are total user-days.
        /// </summary>
        public int NoOfLateArrivalUsers => LateArrivalDaysByUsers.Count();

        public int NoOfLateArrivalDays => LateArrivalDaysByUsers.Sum(a => a.NoOfDays);

        public int NoOfEarlyLeaveUsers => EarlyLeaveDaysByUsers.Count();

        public int NoOfEarlyLeaveDays => EarlyLeaveDaysByUsers.Sum(a => a.NoOfDays);

        public int NoOfWorkedLessThanRequiredTimeUsers => WorkedLessThanRequiredTimeDaysByUsers.Count();

        public int NoOfWorkedLessThanRequiredTimeDays => WorkedLessThanRequiredTimeDaysByUsers.Sum(a => a.NoOfDays);

        /// <summary>
        /// Late days relative to all worked user-workdays, e.g. 5 late days over 50 worked gives
        /// 10; 0 rather than a division when nothing was worked.
        /// </summary>
        public double PercentLateArrival => NoOfWorkDaysWorked > 0 ? NoOfLateArrivalDays / (double)NoOfWorkDaysWorked * 100 : 0;

        public double PercentEarlyLeave => NoOfWorkDaysWorked > 0 ? NoOfEarlyLeaveDays / (double)NoOfWorkDaysWorked * 100 : 0;

        public double PercentWorkedLessThanRequiredTime => NoOfWorkDaysWorked > 0 ? NoOfWorkedLessThanRequiredTimeDays / (double)NoOfWorkDaysWorked * 100 : 0;

        public UsageChartData AverageTimeChartData { get; set; }

        public int? AvgDuration => RangeService.GetDuration(AvgStartTime, AvgEndTime);

        /// <summary>
        /// Subtracts the single per-day expected seconds from the total actual work time; null when
        /// ActualWorkTime is null.
        /// </summary>
        public long? DurationDiff => ActualWorkTime - ExpectedUserWorkHoursInSeconds;

        public TopAchiever MostOnTheJob { get; set; }

        public TopAchiever LeastAway { get; set; }

        public TopAchiever EarliestPerson { get; set; }

        public TopAchiever LatestToGoHome { get; set; }

        /// <summary>
        /// Null if either total is null; when both are zero the double division yields NaN, not
        /// null.
        /// </summary>
        public double? PercentAway => TotalAway * 100d / (TotalActive + TotalAway);

        /// <summary>
        /// GroupId of every group must parse as an int, because it keys expectedPresenceByUser and
        /// expectedWorkHoursByUser; otherwise int.Parse throws. expectedUserWorkHours is in hours,
        /// while the presence bounds are seconds of the day.
        /// </summary>
        public static DashboardViewModel CreateFromResult(ActiveDaysResult activeDaysResult,
            double? expectedUserWorkHours, DayOfWeek dayOfWeek,
            int requiredPresenceFromInSeconds, int requiredPresenceToInSeconds, int shiftDayStart, ActiveTimeSource activeTimeSource, RangeService rangeService,
            Dictionary<int, Tuple<int, int>> expectedPresenceByUser, Dictionary<int, int> expectedWorkHoursByUser)
        {
            var workTotalDays = rangeService.GetWorkDays(activeDaysResult.FromDate, activeDaysResult.ToDate, false);
            // Converts hours to whole seconds, e.g. 7.5 gives 27000; null gives 0, which makes
            // PercentHoursWorked report 100.
            var expectedUserWorkInSeconds = expectedUserWorkHours.HasValue
                ? Convert.ToInt32(TimeSpan.FromHours(expectedUserWorkHours.Value).TotalSeconds)
                : 0;

            // Flattens across all groups, so the count is user-days: 3 users who each worked 20
            // workdays give 60.
            var workedWorkDays = activeDaysResult.Groups.SelectMany(a => a.WorkedWorkDays).ToArray();
            var noOfWorkDaysWorked = workedWorkDays.Count();

            var workedWorkFreeDays = activeDaysResult.Groups.SelectMany(a => a.WorkedWorkFreeDays).ToArray();
            var noOfWorkFreeDaysWorked = workedWorkFreeDays.Count();

            // Only groups active before the range count as users; NoOfOutOfRangeUsers is the
            // complement, and InactiveUsers lists counted users with no active day in the range.
            var noOfAllUsers = activeDaysResult.Groups.Count(a => a.WasEverActiveBeforeRange);
            var noOfActiveUsers = activeDaysResult.Groups.Count(a => a.ActiveDays.Any());
            var dashboardViewModel = new DashboardViewModel
            {
                WorkTotalDays = workTotalDays,
                WorkFreeDays = rangeService.GetWorkFreeDays(activeDaysResult.FromDate, activeDaysResult.ToDate),
                WeekendDays = rangeService.GetWeekendDays(activeDaysResult.FromDate, activeDaysResult.ToDate),
                NoOfAllUsers = noOfAllUsers,
                NoOfActiveUsers = noOfActiveUsers,
                InactiveUsers = activeDaysResult.Groups.Where(a => a.WasEverActiveBeforeRange && !a.ActiveDays.Any()).Select(a => a.GroupName).ToArray(),
                NoOfOutOfRangeUsers = activeDaysResult.Groups.Count(a => !a.WasEverActiveBeforeRange),
            };
            var startEndTime = RangeService.GetStartAndEndTime(activeDaysResult);
            dashboardViewModel.AvgStartTime = startEndTime.Item1;
            dashboardViewModel.AvgEndTime = startEndTime.Item2;

            dashboardViewModel.ExpectedUserWorkHoursInSeconds = expectedUserWorkInSeconds;
            dashboardViewModel.RequiredPresenceFromInSeconds = requiredPresenceFromInSeconds;
            dashboardViewModel.RequiredPresenceToInSeconds = requiredPresenceToInSeconds;
            // Required time is summed per worked workday, letting RangeService apply a per-user
            // override from expectedWorkHoursByUser instead of the global seconds.
            dashboardViewModel.RequiredWorkTime = workedWorkDays.Sum(a => RangeService.GetExpectedUserWorkHoursByActiveUsers(a, expectedUserWorkInSeconds, expectedWorkHoursByUser));
            dashboardViewModel.ActualWorkTime = RangeService.GetTotalWorkTime(workedWorkDays, activeTimeSource);
            dashboardViewModel.ActualWorkTimeOnWorkFreeDays = RangeService.GetTotalWorkTime(workedWorkFreeDays, activeTimeSource);
            dashboardViewModel.NoOfWorkDaysWorked = noOfWorkDaysWorked;
            // Each group's scheduled workdays minus the ones it worked, summed over all groups.
            dashboardViewModel.NoOfWorkDaysNotWorked = activeDaysResult.Groups.Sum(a => a.AllWorkDays.Length) - noOfWorkDaysWorked;
            dashboardViewModel.NoOfWorkFreeDaysWorked = noOfWorkFreeDaysWorked;
            // Per user, counts active days whose average start is later than the user's required
            // start (Item1), e.g. required 8:00 = 28800 and start 8:15 = 29700 counts the day.
            // Users with no such day are dropped and the rest are sorted by most days first.
            dashboardViewModel.LateArrivalDaysByUsers = activeDaysResult.Groups.Select(a =>
            {
                var userRequiredFromTo = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(int.Parse(a.GroupId),
                    requiredPresenceFromInSeconds, requiredPresenceToInSeconds, expectedPresenceByUser);
                return new UserNoOfDays
                {
                    Name = a.GroupName,
                    NoOfDays = a.ActiveDays
                        .Where(d =>
                        {
                            // Weekend days and days listed in rangeService.WorkFreeDays never
                            // count as late; the Select before Count does not change the count.
                            if (d.Day.IsWeekDay && !rangeService.WorkFreeDays.Any(c => c == d.Day))
                            {
                                return d.ActiveAverageStartTime.TotalSeconds >
                                       userRequiredFromTo.Item1;
                            }

                            return false;
                        })
                        .Select(a => a.Day.StartDateTime())
                        .Count()
                };
            }).Where(a => a.NoOfDays > 0).OrderByDescending(a => a.NoOfDays).ToArray();
            // Same shape as the late-arrival list, but a day counts when the average end falls
            // before the user's required end (Item2).
            dashboardViewModel.EarlyLeaveDaysByUsers = activeDaysResult.Groups.Select(a =>
            {
                var userRequiredFromTo = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(int.Parse(a.GroupId),
                    requiredPresenceFromInSeconds, requiredPresenceToInSeconds, expectedPresenceByUser);
                return new UserNoOfDays
                {
                    Name = a.GroupName,
                    NoOfDays = a.ActiveDays
                        .Where(d =>
                        {
                            if (d.Day.IsWeekDay && !rangeService.WorkFreeDays.Any(c => c == d.Day))
                            {
                                return d.ActiveAverageEndTime.TotalSeconds <
                                       userRequiredFromTo.Item2;
                            }

                            return false;
                        })
                        .Select(a => a.Day.StartDateTime())
                        .Count()
                };
            }).Where(a => a.NoOfDays > 0).OrderByDescending(a => a.NoOfDays).ToArray();
            dashboardViewModel.WorkedLessThanRequiredTimeDaysByUsers = activeDaysResult.Groups.Select(a =>
            {
                // A per-user expected duration overrides the global per-day seconds when one is
                // configured.
                var userExpected = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(int.Parse(a.GroupId),
                                       expectedWorkHoursByUser) ?? expectedUserWorkInSeconds;
                return new UserNoOfDays
                {
                    Name = a.GroupName,
                    NoOfDays = a.ActiveDays
                        .Where(d =>
                        {
                            if (d.Day.IsWeekDay && !rangeService.WorkFreeDays.Any(c => c == d.Day))
                            {
                                // A day counts when its span from average start to average end is
                                // under the expectation, e.g. 7h against 8h expected.
                                return RangeService.GetDuration(d.ActiveAverageStartTime, d.ActiveAverageEndTime) <
                                       userExpected;
                            }

                            return false;
                        })
                        .Select(a => a.Day.StartDateTime())
                        .Count()
                };
            }).Where(a => a.NoOfDays > 0).OrderByDescending(a => a.NoOfDays).ToArray();
            // Can be negative: 160h worked against 168h required gives -8h in seconds. A null
            // RequiredWorkTime makes it null.
            dashboardViewModel.OvertimeOnWorkDays = RangeService.GetTotalWorkTime(workedWorkDays, activeTimeSource) - dashboardViewModel.RequiredWorkTime;
            // All work time on work-free days counts as overtime, with nothing required to
            // subtract.
            dashboardViewModel.OvertimeOnWorkFreeDays =
                RangeService.GetTotalWorkTime(workedWorkFreeDays, activeTimeSource);
            // Each day's seconds are rounded to a whole number by Convert.ToInt64 before summing.
            dashboardViewModel.TotalActive = activeDaysResult.Groups.SelectMany(a => a.ActiveDays)
                .Sum(a => Convert.ToInt64(a.ActiveTotalTime.TotalSeconds));
            // The divisor counts worked workdays plus worked work-free days, while the sums run
            // over all active days. Zero gives an average of 0 instead of a division.
            var allWorkingDays = noOfWorkDaysWorked + noOfWorkFreeDaysWorked;
            // The int cast truncates, e.g. 36001 seconds over 4 days gives 9000.
            dashboardViewModel.AvgActive = allWorkingDays == 0
                ? 0
                : (int)(activeDaysResult.Groups.SelectMany(a => a.ActiveDays).Sum(a => a.ActiveTotalTime.TotalSeconds) /
                        allWorkingDays);
            dashboardViewModel.TotalAway = activeDaysResult.Groups.SelectMany(a => a.ActiveDays)
                .Sum(a => Convert.ToInt64(a.AwayTotalTime.TotalSeconds));
            dashboardViewModel.AvgAway = allWorkingDays == 0
                ? 0
                : (int)(activeDaysResult.Groups.SelectMany(a => a.ActiveDays).Sum(a => a.AwayTotalTime.TotalSeconds) /
                        allWorkingDays);
            dashboardViewModel.TotalNoOfInteruptions = activeDaysResult.Groups.SelectMany(a => a.ActiveDays)
                .Sum(a => a.AwayCount);
            // Kept as a double, so 10 interruptions over 4 days gives 2.5.
            dashboardViewModel.AvgNoOfInteruptions = allWorkingDays == 0
                ? 0
                : (double)activeDaysResult.Groups.SelectMany(a => a.ActiveDays).Sum(a => a.AwayCount) / allWorkingDays;

            SetTopAchievers(dashboardViewModel, activeDaysResult, activeTimeSource);

            // Runs after AvgStartTime and AvgEndTime are set, because the chart data takes those
            // averages.
            dashboardViewModel.AverageTimeChartData = UsageChartData.CreateFromResult(activeDaysResult,
                shiftDayStart, dashboardViewModel.AvgStartTime, dashboardViewModel.AvgEndTime);
            return dashboardViewModel;
        }

        /// <summary>
        /// Each title scores only groups that worked at least one workday; the others get a null
        /// Value and are filtered out. Sorting ascending then taking the last picks the largest,
        /// taking the first picks the smallest, and the title is null when no group qualifies.
        /// OrderBy is stable, so ties resolve by group order.
        /// </summary>
        private static void SetTopAchievers(DashboardViewModel dashboardViewModel, ActiveDaysResult activeDaysResult,
            ActiveTimeSource activeTimeSource)
        {
            // Largest total work time over the user's worked workdays.
            dashboardViewModel.MostOnTheJob = activeDaysResult.Groups
                .Select(ad => new TopAchiever
                {
                    Name = ad.GroupName,
                    Value = ad.WorkedWorkDays.Any()
                        ? RangeService.GetTotalWorkTime(ad.WorkedWorkDays, activeTimeSource)
                        : null
                })
                .Where(a => a.Value.HasValue)
                .OrderBy(a => a.Value)
                .LastOrDefault();

            // Smallest summed away seconds on worked workdays, truncated to a whole number by the
            // long cast.
            dashboardViewModel.LeastAway = activeDaysResult.Groups
                .Select(ad => new TopAchiever
                {
                    Name = ad.GroupName,
                    Value = ad.WorkedWorkDays.Any()
                        ? (long)ad.WorkedWorkDays.Sum(g => g.AwayTotalTime.TotalSeconds)
                        : null
                })
                .Where(a => a.Value.HasValue)
                .OrderBy(a => a.Value)
                .FirstOrDefault();

            // Latest average of the per-day average end times, in seconds of the day.
            dashboardViewModel.LatestToGoHome = activeDaysResult.Groups
                .Select(ad => new TopAchiever
                {
                    Name = ad.GroupName,
                    Value = ad.WorkedWorkDays.Any()
                        ? (long)ad.WorkedWorkDays.Average(g => g.ActiveAverageEndTime.TotalSeconds)
                        : null
                })
                .Where(a => a.Value.HasValue)
                .OrderBy(a => a.Value)
                .LastOrDefault();

            // Earliest average of the per-day average start times, in seconds of the day.
            dashboardViewModel.EarliestPerson = activeDaysResult.Groups
                .Select(ad => new TopAchiever
                {
                    Name = ad.GroupName,
                    Value = ad.WorkedWorkDays.Any()
                        ? (long)ad.WorkedWorkDays.Average(g => g.ActiveAverageStartTime.TotalSeconds)
                        : null
                })
                .Where(a => a.Value.HasValue)
                .OrderBy(a => a.Value)
                .FirstOrDefault();
        }
    }
}
