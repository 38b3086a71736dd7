/*
 * Names the activity time field that first activities are ordered by.
 */
namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

public enum ActivityField
{
	StartLocalTime,
	EndLocalTime,
}

public record FirstActivityOrder(ActivityField Field);
