/*
 * Builds the per-period totals columns of a time sheet. The constructor walks each included day in
 * the range and collects distinct labels for the day, week, month or year that the day falls in.
 * GetColumnIndex maps a date to its column by computing the same label.
 */
using System.Globalization;

namespace Oblatix.ManicTime.Shared.TimeSheet;

public enum TotalType
{
	None,
	Day,
	Week,
	Month,
	Year,
}

public class TotalsColumnGenerator
{
	private readonly DayOfWeek _firstDayOfWeek;
	private readonly TotalType _totalType;
	private readonly DateTime _from;
	private readonly DateTime _to;
	private readonly DayOfWeek[] _daysOfWeek;
	private readonly string[] _headers;

	public TotalsColumnGenerator(DayOfWeek firstDayOfWeek, TotalType totalType, DateTime from, DateTime to, DayOfWeek[] daysOfWeek)
	{
		_firstDayOfWeek = firstDayOfWeek;
		_totalType = totalType;
		_from = from.Date;
		_to = to.Date;
		_daysOfWeek = daysOfWeek;
		// Labels are collected in date order, so columns run chronologically. With None there are
		// no columns.
		_headers = totalType == TotalType.None
			? Array.Empty<string>()
			: new Date(_from).Through(new Date(_to)).Where(a => Includes(a.StartDateTime())).Select(a => GetHeader(a.StartDateTime())).Distinct().ToArray();
	}

	/// <summary>
	/// Both bounds are inclusive and are taken from the date parts of from and to. A null day list
	/// allows every day of the week.
	/// </summary>
	public bool Includes(DateTime date) => date >= _from && date <= _to && (_daysOfWeek == null || _daysOfWeek.Contains(date.DayOfWeek));

	/// <summary>
	/// Returns -1 for None and for any date whose label is not among the headers.
	/// </summary>
	public int GetColumnIndex(DateTime date) => _totalType == TotalType.None ? -1 : Array.IndexOf(_headers, GetHeader(date));

	public int ColumnCount => _headers.Length;

	public string[] GetTotalsHeaderNames() => _headers;

	/// <summary>
	/// Week labels use the week's start date for the configured first day, so all days of one week
	/// share a label. Day and None fall through to the plain date.
	/// </summary>
	private string GetHeader(DateTime date) => _totalType switch
	{
		TotalType.Week => new Date(date).WeekStartDate(_firstDayOfWeek).ToString(),
		TotalType.Month => date.ToString("yyyy-MM", CultureInfo.InvariantCulture),
		TotalType.Year => date.ToString("yyyy", CultureInfo.InvariantCulture),
		_ => new Date(date).ToString(),
	};
}
