/*
 * One day's row in a start and end details view: whether the day is work-free or a weekend, plus
 * actual and expected times and durations, each null when unknown.
 */
using System;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics {
    public class StartEndDetailsItemViewModel {
        public DateTime Date { get; set; }
        public bool IsWorkFreeDay { get; set; }
        public bool IsWeekend { get; set; }
        public int? StartTime { get; set; }
        public int? EndTime { get; set; }
        public int? AverageActiveTime { get; set; }
        public int? Duration { get; set; }
        public int? DurationDiff { get; set; }
        public int? ExpectedDuration { get; set; }
        public int? ExpectedStartTime { get; set; }
        public int? ExpectedEndTime { get; set; }
    }
}
