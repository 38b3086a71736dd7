/*
 * Splits a time span into pieces that each fall inside one shifted day, and tags each piece with
 * that day.
 */
namespace Oblatix.ManicTime.Shared.DayStartShift;

public static class DayStartShiftHelper
{
	public static IEnumerable<(DateOnly, T)> GetIntervalsByDate<T>(DateTimeOffset start, DateTimeOffset end, TimeSpan dayStartShift,
		Func<DateTimeOffset, DateTimeOffset, T> create) where T : class
	{
		while (start < end)
		{
			// With a 4-hour shift, 02:00 belongs to the previous day, and its piece ends at 04:00
			// with the same offset as start. A null piece is skipped, but start still moves on.
			var date = start.DateTime.Subtract(dayStartShift).Date;
			var nextDayStart = new DateTimeOffset(date.AddDays(1).Add(dayStartShift), start.Offset);
			var partEnd = nextDayStart < end ? nextDayStart : end;
			var part = create(start, partEnd);
			if (part != null)
			{
				yield return (DateOnly.FromDateTime(date), part);
			}

			start = partEnd;
		}
	}
}
