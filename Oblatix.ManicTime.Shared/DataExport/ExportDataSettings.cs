using Oblatix.ManicTime.Shared.Display;

namespace Oblatix.ManicTime.Shared.DataExport;

/// <summary>The kind of file that an export writes.</summary>
public enum ExportType
{
	/// <summary>Values separated by <see cref="ExportDataSettings.CsvDelimiter"/>.</summary>
	Csv,
}

/// <summary>How exported files write values: dates and times as <see cref="DateTimeFormatType"/> says, numbers with the decimal separator.</summary>
public sealed record ExportDataSettings(ExportDateTimeFormat DateTimeFormatType, string CsvDelimiter, string CustomDecimalSeparator, DisplayHourFormat DisplayHourFormat,
	string CustomSystemDateFormat)
{
	public static readonly ExportDataSettings Default = new(ExportDateTimeFormat.Iso8601, ",", ".", DisplayHourFormat.TwentyFour, "yyyy-MM-dd");

	/// <summary>A date and time as the settings write it.</summary>
	public string FormatDateTime(DateTime time) => time.ToString(DateTimeFormatType == ExportDateTimeFormat.Iso8601
		? "yyyy-MM-ddTHH:mm:ss"
		: CustomSystemDateFormat + (DisplayHourFormat == DisplayHourFormat.TwentyFour ? " HH:mm:ss" : " h:mm:ss tt"), System.Globalization.CultureInfo.InvariantCulture);
}
