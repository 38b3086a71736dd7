namespace Oblatix.ManicTime.Shared.DayStartShift;

/// <summary>Days that start <c>dayStartShift</c> after midnight (local times).</summary>
public static class DayStartShiftHelper
{
	/// <summary>The parts of [start, end) split at each day's start, with their days; parts that <paramref name="create"/> makes null are left out.</summary>
	public static IEnumerable<(DateOnly, T)> GetIntervalsByDate<T>(DateTimeOffset start, DateTimeOffset end, TimeSpan dayStartShift,
		Func<DateTimeOffset, DateTimeOffset, T> create) where T : class
	{
		while (start < end)
		{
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
