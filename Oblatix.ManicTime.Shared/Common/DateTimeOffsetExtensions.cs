/*
 * Turns an exclusive end time into the last day it covers: a midnight end with no shift gives the
 * previous date.
 */
namespace Oblatix.ManicTime.Shared.Common;

public static class DateTimeOffsetExtensions
{
	public static DateOnly AsEndDateOnly(this DateTimeOffset end, TimeSpan dayStartShift) => DateOnly.FromDateTime(end.DateTime.Subtract(dayStartShift).AddTicks(-1));
}
