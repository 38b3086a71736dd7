/*
 * A calendar day with no time of day, stored as a DateTime at midnight. Equality, ordering and
 * hashing all go through that DateTime, and the week, month and range helpers build new Dates from
 * it.
 */
namespace Oblatix.ManicTime.Shared;

public readonly struct Date : IEquatable<Date>, IComparable<Date>
{
	private readonly DateTime _day;

	public Date(DateTime time)
	{
		// Dropping the time keeps the Kind, but DateTime equality ignores Kind, so two days
		// compare equal whatever their Kind.
		_day = time.Date;
	}

	public Date(int year, int month, int day)
		: this(new DateTime(year, month, day))
	{
	}

	public static Date Today => new(DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified));

	public DayOfWeek DayOfWeek => _day.DayOfWeek;

	public DateTime StartDateTime() => _day;

	/// <summary>
	/// This is the next midnight, so a day spans from StartDateTime inclusive to EndDateTime
	/// exclusive.
	/// </summary>
	public DateTime EndDateTime() => _day.AddDays(1);

	public int Year => _day.Year;

	public bool IsWeekDay => _day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

	public Date YearStartDate() => new(_day.Year, 1, 1);

	public Date MonthStartDate() => new(_day.Year, _day.Month, 1);

	/// <summary>
	/// Steps back to the latest firstDayOfWeek on or before this day. With Monday first, a
	/// Wednesday goes back (3 - 1 + 7) % 7 = 2 days and a Sunday goes back (0 - 1 + 7) % 7 = 6
	/// days.
	/// </summary>
	public Date WeekStartDate(DayOfWeek firstDayOfWeek) => new(_day.AddDays(-(((int)_day.DayOfWeek - (int)firstDayOfWeek + 7) % 7)));

	public Date AddMonths(int months) => new(_day.AddMonths(months));

	public IEnumerable<Date> Through(Date to)
	{
		var start = _day;
		// Both ends are included, so a Monday through the following Wednesday yields three dates.
		// A to that falls before this day yields none.
		return Enumerable.Range(0, Math.Max(0, (to._day - start).Days + 1)).Select(a => new Date(start.AddDays(a)));
	}

	public static Date Max(Date a, Date b) => a >= b ? a : b;

	public static Date Min(Date a, Date b) => a <= b ? a : b;

	public bool Equals(Date other) => _day == other._day;

	public override bool Equals(object obj) => obj is Date other && Equals(other);

	public override int GetHashCode() => _day.GetHashCode();

	public int CompareTo(Date other) => _day.CompareTo(other._day);

	public override string ToString() => _day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

	public static bool operator ==(Date a, Date b) => a.Equals(b);

	public static bool operator !=(Date a, Date b) => !a.Equals(b);

	public static bool operator <(Date a, Date b) => a._day < b._day;

	public static bool operator >(Date a, Date b) => a._day > b._day;

	public static bool operator <=(Date a, Date b) => a._day <= b._day;

	public static bool operator >=(Date a, Date b) => a._day >= b._day;
}
