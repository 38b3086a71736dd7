using System.Globalization;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class SharedDateTimeHelper
{
	/// <summary>The web application's form of a date.</summary>
	public const string DateFormat = "M-d-yyyy";

	public static Date ToDate(this DateTime time) => new(time);

	/// <summary>The midnight of the first day of the week (that starts on <paramref name="firstDayOfWeek"/>) that holds the time.</summary>
	public static DateTime GetWeekFirstDate(this DateTime time, DayOfWeek firstDayOfWeek) => new Date(time).WeekStartDate(firstDayOfWeek).StartDateTime();

	public static DateTime GetMonthFirstDate(this DateTime time) => new(time.Year, time.Month, 1);

	public static DateTime GetYearFirstDate(this DateTime time) => new(time.Year, 1, 1);

	/// <summary>The part of the time from <paramref name="start"/> to <paramref name="end"/> that is on the day (that <paramref name="date"/> is in).</summary>
	public static TimeSpan GetDateDuration(this DateTime date, DateTime start, DateTime end)
	{
		var dayStart = date.Date;
		var duration = (end < dayStart.AddDays(1) ? end : dayStart.AddDays(1)) - (start > dayStart ? start : dayStart);
		return duration > TimeSpan.Zero ? duration : TimeSpan.Zero;
	}

	/// <summary>Reads a date written <see cref="DateFormat"/> (12-2-2026) or yyyy-MM-dd (the day view's); a <see cref="FormatException"/> for anything else.</summary>
	public static Date ToDate(this string value) =>
		new(DateTime.ParseExact(value?.Trim() ?? "", new[] { DateFormat, "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None));
}
