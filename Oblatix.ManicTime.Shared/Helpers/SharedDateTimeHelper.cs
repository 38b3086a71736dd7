/*
 * Date helpers for period starts and for the part of a time range that falls on one day.
 */
using System.Globalization;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class SharedDateTimeHelper
{
	public const string DateFormat = "M-d-yyyy";

	public static Date ToDate(this DateTime time) => new(time);

	public static DateTime GetWeekFirstDate(this DateTime time, DayOfWeek firstDayOfWeek) => new Date(time).WeekStartDate(firstDayOfWeek).StartDateTime();

	public static DateTime GetMonthFirstDate(this DateTime time) => new(time.Year, time.Month, 1);

	public static DateTime GetYearFirstDate(this DateTime time) => new(time.Year, 1, 1);

	public static TimeSpan GetDateDuration(this DateTime date, DateTime start, DateTime end)
	{
		var dayStart = date.Date;
		// Clips the range to the day's span from midnight to midnight. A range from 23:00 the day
		// before to 01:30 on the day gives 1 hour 30 minutes, and a range that misses the day
		// gives zero.
		var duration = (end < dayStart.AddDays(1) ? end : dayStart.AddDays(1)) - (start > dayStart ? start : dayStart);
		return duration > TimeSpan.Zero ? duration : TimeSpan.Zero;
	}

	/// <summary>
	/// Accepts M-d-yyyy or yyyy-MM-dd after trimming; null or any other text throws
	/// FormatException.
	/// </summary>
	public static Date ToDate(this string value) =>
		new(DateTime.ParseExact(value?.Trim() ?? "", new[] { DateFormat, "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None));
}
