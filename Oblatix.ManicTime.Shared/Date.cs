namespace Oblatix.ManicTime.Shared;

/// <summary>A calendar day, without a time; ordered by day.</summary>
public readonly struct Date : IEquatable<Date>, IComparable<Date>
{
	private readonly DateTime _day;

	public Date(DateTime time)
	{
		_day = time.Date;
	}

	public Date(int year, int month, int day)
		: this(new DateTime(year, month, day))
	{
	}

	public static Date Today => new(DateTime.Today);

	/// <summary>The day's midnight.</summary>
	public DateTime StartDateTime() => _day;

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
