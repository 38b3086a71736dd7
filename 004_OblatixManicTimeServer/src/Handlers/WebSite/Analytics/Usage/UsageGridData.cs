/*
 * Turns an active-days result into grid rows. UsageGridData gives one summary row per group, with
 * its active day count and averages. UsageDetailsGridData gives one row per group for each day of
 * the range up to today, filtered by weekday, with times left null on days without activity.
 */
using System;
using System.Linq;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.Usage
{
    public class UsageGridData
    {
        public UsageGridRow[] Rows { get; set; }

        /// <summary>
        /// Averages are cut to whole seconds. A group with no active days gets a null average
        /// active time instead of an exception from Average.
        /// </summary>
        public static UsageGridData CreateFromResult(ActiveDaysResult result) => new()
        {
            Rows = result.Groups.Select(a => new UsageGridRow
            {
                GroupId = a.GroupId,
                GroupName = a.GroupName,
                NoOfActiveDays = a.ActiveDays.Length,
                AvgStartTime = (int?)a.ActiveAverageStartTime?.TotalSeconds,
                AvgEndTime = (int?)a.ActiveAverageEndTime?.TotalSeconds,
                AvgActiveTime = a.ActiveDays.Length == 0 ? null : (int)a.ActiveDays.Average(d => d.ActiveTotalTime.TotalSeconds),
            }).ToArray(),
        };
    }

    public class UsageGridRow
    {
        public string GroupId { get; set; }

        public string GroupName { get; set; }

        public int NoOfActiveDays { get; set; }

        public int? AvgStartTime { get; set; }

        public int? AvgEndTime { get; set; }

        public int? AvgActiveTime { get; set; }
    }

    public class UsageDetailsGridData
    {
        public UsageDetailsGridRow[] Rows { get; set; }

        /// <summary>
        /// Rows run group by day, so three groups over seven days give 21 rows. A null daysOfWeek
        /// keeps every weekday. A day with no matching active day still gets a row, with every time
        /// null and IsWorkDay taken from the range service.
        /// </summary>
        public static UsageDetailsGridData CreateFromResult(ActiveDaysResult result, RangeService rangeService, DayOfWeek[] daysOfWeek) => new()
        {
            Rows = result.Groups.SelectMany(group => rangeService.GetAllDays(result.FromDate, result.ToDate, true)
                .Where(day => daysOfWeek == null || daysOfWeek.Contains(day.DayOfWeek))
                .Select(day => (Day: day, Active: group.ActiveDays.FirstOrDefault(a => a.Day.StartDateTime() == day)))
                .Select(a => new UsageDetailsGridRow
                {
                    GroupName = group.GroupName,
                    Day = a.Day,
                    IsWorkDay = rangeService.IsWorkDay(a.Day),
                    StartTime = (int?)a.Active?.ActiveAverageStartTime.TotalSeconds,
                    EndTime = (int?)a.Active?.ActiveAverageEndTime.TotalSeconds,
                    ActiveTime = (int?)a.Active?.ActiveTotalTime.TotalSeconds,
                    AwayTime = (int?)a.Active?.AwayTotalTime.TotalSeconds,
                    AwayCount = a.Active?.AwayCount,
                })).ToArray(),
        };
    }

    public class UsageDetailsGridRow
    {
        public string GroupName { get; set; }

        public DateTime Day { get; set; }

        public bool IsWorkDay { get; set; }

        public int? StartTime { get; set; }

        public int? EndTime { get; set; }

        public int? ActiveTime { get; set; }

        public int? AwayTime { get; set; }

        public int? AwayCount { get; set; }
    }
}
