/*
 * Time groupings for group time tables; only Year grouping adds a day-of-week column.
 */
namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

public enum ActivityReportTimeGrouping
{
	Day,
	Year,
}

public record ActivityReportTimeTableRule(ActivityReportTimeGrouping TimeGrouping)
{
	public bool ContainsDayOfWeekColumn => TimeGrouping == ActivityReportTimeGrouping.Year;
}
