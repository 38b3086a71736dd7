/*
 * Builds usage chart data: the given shift and averages, plus one point per day that averages
 * start and end over all groups active that day, ordered by day.
 */
using System;
using System.Linq;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    public class UsageChartData
    {
        public int DayStartShift { get; set; }

        public int? AvgStartTime { get; set; }

        public int? AvgEndTime { get; set; }

        public UsageChartDay[] Days { get; set; }

        /// <summary>
        /// Days with no active group are left out. Two groups starting at 28800 and 30600 give that
        /// day a start of 29700.
        /// </summary>
        public static UsageChartData CreateFromResult(ActiveDaysResult result, int shiftDayStart, int? avgStartTime, int? avgEndTime) => new()
        {
            DayStartShift = shiftDayStart,
            AvgStartTime = avgStartTime,
            AvgEndTime = avgEndTime,
            Days = result.Groups.SelectMany(a => a.ActiveDays).GroupBy(a => a.Day).OrderBy(a => a.Key).Select(a => new UsageChartDay
            {
                Day = a.Key.StartDateTime(),
                StartTime = (int)a.Average(d => d.ActiveAverageStartTime.TotalSeconds),
                EndTime = (int)a.Average(d => d.ActiveAverageEndTime.TotalSeconds),
            }).ToArray(),
        };
    }

    public class UsageChartDay
    {
        public DateTime Day { get; set; }

        public int StartTime { get; set; }

        public int EndTime { get; set; }
    }
}
