/*
 * Periods from day to year for grouping report results.
 */
namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

public enum GroupByTime
{
	Day,
	Week,
	Month,
	Year,
}
