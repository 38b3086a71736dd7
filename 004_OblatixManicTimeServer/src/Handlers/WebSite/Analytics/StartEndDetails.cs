/*
 * Builds the daily rows and the summary header for a start/end time report from an
 * ActiveDaysResult. StartEndDetailsViewModel.CreateFromResult keeps the report dates whose weekday
 * is selected and makes one row per date from the result's single group. It then passes the same
 * settings to StartEndHeaderViewModel.CreateFromResult for the summary. Per-user expected work and
 * required presence values apply only when exactly one user id is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting;
using ReportQueries = Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics {
    public class StartEndDetailsViewModel {
        public StartEndHeaderViewModel Header { get; set; }
        public StartEndDetailsItemViewModel[] Items { get; set; }

        /// <summary>
        /// A row is produced for every kept date, even a date with no activity. Such a row carries
        /// only the date flags and a null Duration.
        /// </summary>
        public static StartEndDetailsViewModel CreateFromResult(ActiveDaysResult result, Date[] workFreeDays, int? expectedUserWorkInSeconds, DayOfWeek[] daysOfWeek, int? requiredPresenceFrom, int? requiredPresenceTo, 
            RangeService rangeService, int[] userIds, Dictionary<int,Tuple<int,int>> expectedPresenceByUser,Dictionary<int,int> expectedUserWorkHoursByUser) {
            // Duration comes from the rounded average start and end seconds passed to
            // RangeService.GetDuration. A null result from GetDuration counts as 0.
            Func<ReportQueries.ActiveTime.GetActiveTimeDay, int> getActiveDayDuration = a => RangeService.GetDuration(Convert.ToInt32(a.ActiveAverageStartTime.TotalSeconds), (Convert.ToInt32(a.ActiveAverageEndTime.TotalSeconds))) ?? 0;
            // A null daysOfWeek keeps every date. An empty array keeps none, because Any over no
            // elements is false.
            var allDates = result.FromDate.Through(result.ToDate).Where(d => {
                return daysOfWeek == null || daysOfWeek.Any(c => c == d.DayOfWeek);
            }).ToArray();

            var items = allDates.Select(d => {
                // Single throws unless Groups holds exactly one group, so this detail view
                // requires a one-group result.
                var activeDaysGroupViewModel = result.Groups.Single();
                // SingleOrDefault throws if two active-day records share the same date.
                var activeDay = activeDaysGroupViewModel.ActiveDays.SingleOrDefault(id => id.Day == d);
                var duration = activeDay != null ? (int?)getActiveDayDuration(activeDay) : null;

                var viewModel = new StartEndDetailsItemViewModel {
                    Date = d.StartDateTime(),
                    IsWorkFreeDay = rangeService.IsWorkFreeDay(d),
                    IsWeekend = rangeService.IsWeekend(d),
                    Duration = duration,
                    DurationDiff = expectedUserWorkInSeconds == null ? null : (rangeService.IsWorkDay(d) ? duration - expectedUserWorkInSeconds : duration),
                };

                if (activeDay == null) {
                    return viewModel;
                }

                // The per-user expected duration falls back to the global value. With several
                // users no expected duration is shown.
                viewModel.ExpectedDuration = userIds.Length == 1 
                                                 ? CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userIds[0],expectedUserWorkHoursByUser) ?? expectedUserWorkInSeconds
                                                 : null;

                var presenceTuple = userIds.Length == 1 ? CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userIds[0],requiredPresenceFrom,requiredPresenceTo,expectedPresenceByUser) : new Tuple<int?,int?>(null,null);

                // Convert.ToInt32 rounds the fractional TotalSeconds to the nearest whole second.
                viewModel.StartTime = Convert.ToInt32(activeDay.ActiveAverageStartTime.TotalSeconds);
                viewModel.EndTime = Convert.ToInt32(activeDay.ActiveAverageEndTime.TotalSeconds);
                viewModel.AverageActiveTime = Convert.ToInt32(activeDay.ActiveTotalTime.TotalSeconds);
                viewModel.ExpectedStartTime = presenceTuple.Item1;
                viewModel.ExpectedEndTime = presenceTuple.Item2;

                return viewModel;
            }).OrderBy(a => a.Date).ToArray();

            // The header receives the unfiltered result, so its averages ignore the daysOfWeek
            // selection.
            var header = StartEndHeaderViewModel.CreateFromResult(result, requiredPresenceFrom, requiredPresenceTo, expectedUserWorkInSeconds, workFreeDays, userIds, expectedUserWorkHoursByUser, expectedPresenceByUser);
            return new StartEndDetailsViewModel {
                Header = header,
                Items = items,
            };
        }
    }

    public class StartEndHeaderViewModel {
        public int? AverageStartTime { get; set; }
        public bool AverageStartTimeOk { get; set; }
        public int? AverageEndTime { get; set; }
        public bool AverageEndTimeOk { get; set; }
        public int? AverageDuration { get; set; }
        public bool? AverageDurationOk { get; set; }
        public int? TotalLateForWork { get; set; }
        public int? TotalEarlyLeave { get; set; }
        public bool TotalLateForWorkOk { get; set; }
        public bool TotalEarlyLeaveOk { get; set; }
        public bool RequiredPresenceEnabled { get; set; }

        public bool ExpectedUserWorkHoursEnabled { get; set; }

        /// <summary>
        /// The Ok flags start as true. They become false only through the single-user checks below.
        /// </summary>
        public static StartEndHeaderViewModel CreateFromResult(ActiveDaysResult result, int? requiredPresenceFrom, int? requiredPresenceTo, int? expectedUserWorkHoursInSeconds, Date[] workFreeDays, int[] userIds, Dictionary<int, int> expectedUserWorkHoursByUser, Dictionary<int,Tuple<int,int>> expectedPresenceByUser) {
            var oneUserIsSelected = userIds != null && userIds.Length == 1;
            // Averages use the active days of all groups. Late and early totals use only
            // WorkedWorkDays.
            var activeDaysAll = result.Groups.SelectMany(a => a.ActiveDays).ToArray();
            var workDays = result.Groups.SelectMany(a => a.WorkedWorkDays).ToArray();
            // The casts to int? truncate the averaged seconds. Every average is null when there
            // are no active days.
            var viewModel = new StartEndHeaderViewModel {
                AverageStartTime = !activeDaysAll.Any() ? null : (int?)activeDaysAll.Average(a => a.ActiveAverageStartTime.TotalSeconds),
                AverageEndTime = !activeDaysAll.Any() ? null : (int?)activeDaysAll.Average(a => a.ActiveAverageEndTime.TotalSeconds),
                AverageDuration = !activeDaysAll.Any()
                                      ? null
                                      : (int?)activeDaysAll.Average(a => RangeService.GetDuration(a.ActiveAverageStartTime, a.ActiveAverageEndTime)),
                AverageStartTimeOk = true,
                AverageEndTimeOk = true,
                AverageDurationOk = true,
            };

            if (oneUserIsSelected) {
                var tuple = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userIds[0], requiredPresenceFrom, requiredPresenceTo, expectedPresenceByUser);
                // Presence checks run only when both the start and end bounds are known. Otherwise
                // RequiredPresenceEnabled stays false.
                if (tuple.Item1 != null && tuple.Item2 != null) {
                    viewModel.RequiredPresenceEnabled = true;
                    // Each total is null when there are no worked work days. The Ok flags below
                    // treat a null total as fine.
                    viewModel.TotalEarlyLeave = !workDays.Any() ? null : (int?)StartEndViewModelHelper.GetTotalEarlyLeave(workDays, tuple.Item2.Value);
                    viewModel.TotalLateForWork = !workDays.Any() ? null : (int?)StartEndViewModelHelper.GetTotalLateForWork(workDays, tuple.Item1.Value);
                    viewModel.TotalEarlyLeaveOk = viewModel.TotalEarlyLeave != null ? viewModel.TotalEarlyLeave.GetValueOrDefault() <= 0 : true;
                    viewModel.TotalLateForWorkOk = viewModel.TotalLateForWork != null ? viewModel.TotalLateForWork.GetValueOrDefault() <= 0 : true;
                    // A start is fine when it is at or before the required start. For example, an
                    // average of 29400 against 28800 sets the flag to false.
                    viewModel.AverageStartTimeOk = viewModel.AverageStartTime != null ? viewModel.AverageStartTime.GetValueOrDefault() <= tuple.Item1.Value : true;
                    // An end is fine when it is at or after the required end.
                    viewModel.AverageEndTimeOk = viewModel.AverageEndTime != null ? viewModel.AverageEndTime.GetValueOrDefault() >= tuple.Item2.Value : true;
                }

                // This uses the same per-user-then-global fallback as the detail rows.
                var expectedUserWorkInSeconds = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userIds[0],expectedUserWorkHoursByUser) ?? expectedUserWorkHoursInSeconds;

                if (expectedUserWorkInSeconds != null) {
                    viewModel.ExpectedUserWorkHoursEnabled = true;
                    // With no active days AverageDuration is null, so AverageDurationOk stays
                    // true. A duration equal to the expected one counts as fine.
                    if (viewModel.AverageDuration != null)
                        viewModel.AverageDurationOk = (viewModel.AverageDuration - expectedUserWorkInSeconds).GetValueOrDefault() >= 0;
                }
            }

            return viewModel;
        }
    }

    /// <summary>
    /// Each group row carries optional averages, counts and expected times. DataExists marks
    /// whether the group has any data.
    /// </summary>
    public class StartEndItemViewModel {
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public int? AverageStartTime { get; set; }
        public int? AverageEndTime { get; set; }
        public int? AverageActiveTime { get; set; }
        public int? AverageAwayTime { get; set; }
        public int? Duration { get; set; }
        public int? ExpectedDuration { get; set; }
        public int? DaysEarlyLeave { get; set; }
        public int? DaysLateForWork { get; set; }
        public int? ExpectedStartTime { get; set; }
        public int? ExpectedEndTime { get; set; }
        public bool DataExists { get; set; }
    }
}
