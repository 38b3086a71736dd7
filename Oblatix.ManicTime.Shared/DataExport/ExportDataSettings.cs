/*
 * Holds export formatting options. The default uses ISO 8601, a comma delimiter, a dot decimal
 * separator, a 24-hour clock and a year-month-day date format. Date-times are always formatted
 * with the invariant culture, and a custom 12-hour format ends in "h:mm:ss tt", for example
 * "2:05:00 PM".
 */
using Oblatix.ManicTime.Shared.Display;

namespace Oblatix.ManicTime.Shared.DataExport;

public enum ExportType
{
	Csv,
}

public sealed record ExportDataSettings(ExportDateTimeFormat DateTimeFormatType, string CsvDelimiter, string CustomDecimalSeparator, DisplayHourFormat DisplayHourFormat,
	string CustomSystemDateFormat)
{
	public static readonly ExportDataSettings Default = new(ExportDateTimeFormat.Iso8601, ",", ".", DisplayHourFormat.TwentyFour, "yyyy-MM-dd");

	public string FormatDateTime(DateTime time) => time.ToString(DateTimeFormatType == ExportDateTimeFormat.Iso8601
		? "yyyy-MM-ddTHH:mm:ss"
		: CustomSystemDateFormat + (DisplayHourFormat == DisplayHourFormat.TwentyFour ? " HH:mm:ss" : " h:mm:ss tt"), System.Globalization.CultureInfo.InvariantCulture);
}
