namespace Oblatix.ManicTime.Shared.SystemInformation;

public static class DotNetVersionFormatter
{
	/// <summary>The versions separated by commas ("8.0.11,10.0.1").</summary>
	public static string FormatDotNetVersions(IEnumerable<Version> versions) => string.Join(",", versions ?? Enumerable.Empty<Version>());
}
