namespace Oblatix.ManicTime.Shared.Common;

public static class DateTimeOffsetExtensions
{
	/// <summary>The day (starting <paramref name="dayStartShift"/> after midnight, local time) that an interval ending at this time ends in: an end at a day's start ends the day before.</summary>
	public static DateOnly AsEndDateOnly(this DateTimeOffset end, TimeSpan dayStartShift) => DateOnly.FromDateTime(end.DateTime.Subtract(dayStartShift).AddTicks(-1));
}
