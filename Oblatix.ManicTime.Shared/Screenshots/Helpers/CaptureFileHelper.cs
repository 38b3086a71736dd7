/*
 * Builds and parses screenshot file names of the form date_time_±hhmm_index_width_sequence,
 * optionally followed by _k for force keep and _d with an escaped description. Thumbnails insert
 * .thumbnail before the .jpg extension. TryParseFileName reads back the fields CreateFileName
 * writes and strips both suffixes before splitting on underscores.
 */
using System.Globalization;

namespace Oblatix.ManicTime.Shared.Screenshots.Helpers;

public static class CaptureFileHelper
{
	public const string FileExtension = ".jpg";
	public const string ThumbnailSuffix = ".thumbnail";
	private const string TimeFormat = "yyyy-MM-dd_HH-mm-ss";

	public static string CreateFileName(DateTimeOffset capturedAt, int captureIndex, int width, long sequenceNumber, bool forceKeep, string description)
	{
		var offset = capturedAt.Offset;
		// TimeSpan custom formats drop the sign, so it is written separately: a capture at
		// 14:05:09 with offset -05:30 yields 14-05-09 and -0530.
		var name = capturedAt.ToString(TimeFormat, CultureInfo.InvariantCulture) + "_" + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hhmm", CultureInfo.InvariantCulture) +
			$"_{captureIndex}_{width}_{sequenceNumber}";
		name += forceKeep ? "_k" : "";
		// EscapeDataString leaves '_' and '.' as they are, so they are escaped too; otherwise a
		// description could add fields to the underscore split or alter the extension.
		return string.IsNullOrEmpty(description) ? name : name + "_d" + Uri.EscapeDataString(description).Replace("_", "%5F").Replace(".", "%2E");
	}

	public static bool IsThumbnail(string fileName) => fileName.EndsWith(ThumbnailSuffix + FileExtension, StringComparison.OrdinalIgnoreCase);

	public static bool TryParseFileName(string fileName, out DateTimeOffset capturedAt, out int captureIndex, out int width, out long sequenceNumber, out bool forceKeep,
		out string description, out bool addIndexToTimestamp)
	{
		(capturedAt, captureIndex, width, sequenceNumber, forceKeep, description, addIndexToTimestamp) = (default, 0, 0, 0, false, null, false);
		var name = fileName ?? "";
		name = name.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase) ? name[..^FileExtension.Length] : name;
		name = name.EndsWith(ThumbnailSuffix, StringComparison.OrdinalIgnoreCase) ? name[..^ThumbnailSuffix.Length] : name;
		// The timestamp's own underscore splits it into parts 0 and 1, which are rejoined for
		// parsing.
		var parts = name.Split('_');
		// NumberStyles.None rejects signs and spaces, and the offset must be a sign plus four
		// digits of at most 14 hours.
		if (parts.Length < 6 || parts[2].Length != 5 || (parts[2][0] != '+' && parts[2][0] != '-')
			|| !DateTime.TryParseExact(parts[0] + "_" + parts[1], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
			|| !TimeSpan.TryParseExact(parts[2][1..], "hhmm", CultureInfo.InvariantCulture, out var offset) || offset > TimeSpan.FromHours(14)
			|| !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out captureIndex)
			|| !int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out width)
			|| !long.TryParse(parts[5], NumberStyles.None, CultureInfo.InvariantCulture, out sequenceNumber))
		{
			return false;
		}

		// Only k and d-prefixed fields may follow the sequence number; any other extra field
		// rejects the whole name.
		foreach (var part in parts.Skip(6))
		{
			if (part == "k")
			{
				forceKeep = true;
			}
			else if (part.StartsWith('d'))
			{
				description = Uri.UnescapeDataString(part[1..]);
			}
			else
			{
				return false;
			}
		}

		capturedAt = new DateTimeOffset(time, parts[2][0] == '-' ? offset.Negate() : offset);
		addIndexToTimestamp = captureIndex > 0;
		return true;
	}
}
