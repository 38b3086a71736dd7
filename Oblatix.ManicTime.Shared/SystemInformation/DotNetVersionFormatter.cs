/*
 * Joins versions with commas and no spaces; a null sequence gives an empty string.
 */
namespace Oblatix.ManicTime.Shared.SystemInformation;

public static class DotNetVersionFormatter
{
	public static string FormatDotNetVersions(IEnumerable<Version> versions) => string.Join(",", versions ?? Enumerable.Empty<Version>());
}
