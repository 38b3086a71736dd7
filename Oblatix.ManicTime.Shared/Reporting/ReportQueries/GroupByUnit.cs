/*
 * Units by which report rows can be grouped.
 */
namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

public enum GroupByUnit
{
	User,
	Team,
	ShowAll,
	Category,
	Day,
	DaysInPeriod,
}
