using System.Globalization;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;

/// <summary>A day's folder is named by its date, yyyy-MM-dd (which DateTime.Parse reads back).</summary>
public static class CaptureDirectoryHelper
{
	public const string DateFormat = "yyyy-MM-dd";

	public static string GetFormattedDate(DateTime date) => date.ToString(DateFormat, CultureInfo.InvariantCulture);

	public static string GetFormattedDate(DayCaptureDirectory directory) => GetFormattedDate(directory.Date);

	public static bool TryParseDate(string directoryName, out DateTime date) =>
		DateTime.TryParseExact(directoryName, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
}
