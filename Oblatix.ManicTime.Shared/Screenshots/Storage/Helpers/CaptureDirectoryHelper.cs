/*
 * Names day directories as yyyy-MM-dd in the invariant culture; TryParseDate accepts only that
 * exact form, so other folder names are not taken as days.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;

public static class CaptureDirectoryHelper
{
	public const string DateFormat = "yyyy-MM-dd";

	public static string GetFormattedDate(DateTime date) => date.ToString(DateFormat, CultureInfo.InvariantCulture);

	public static string GetFormattedDate(DayCaptureDirectory directory) => GetFormattedDate(directory.Date);

	public static bool TryParseDate(string directoryName, out DateTime date) =>
		DateTime.TryParseExact(directoryName, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
}
