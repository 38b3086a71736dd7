using System.Globalization;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class SharedDateTimeHelper
{
	/// <summary>The web application's form of a date.</summary>
	public const string DateFormat = "M-d-yyyy";

	public static Date ToDate(this DateTime time) => new(time);

	/// <summary>Reads a date written <see cref="DateFormat"/> (12-2-2026) or yyyy-MM-dd (the day view's); a <see cref="FormatException"/> for anything else.</summary>
	public static Date ToDate(this string value) =>
		new(DateTime.ParseExact(value?.Trim() ?? "", new[] { DateFormat, "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None));
}
