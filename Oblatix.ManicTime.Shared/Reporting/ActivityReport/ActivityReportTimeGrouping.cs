namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// How a group's times are kept: by hour (Day), or, for older times, summed over a year by hour of day and day of week
/// (Year: the hour column holds the year's first day and the hour of day).
/// </summary>
public enum ActivityReportTimeGrouping
{
	Day,
	Year,
}

/// <summary>A table of group times: its grouping, and whether it has the DayOfWeek column (the yearly tables do).</summary>
public record ActivityReportTimeTableRule(ActivityReportTimeGrouping TimeGrouping)
{
	public bool ContainsDayOfWeekColumn => TimeGrouping == ActivityReportTimeGrouping.Year;
}
