namespace Oblatix.ManicTime.Shared.Reporting;

public static class ReportHelper
{
	/// <summary>The hash that reports know a group's key by (the same for keys that differ in case only).</summary>
	public static string CreateKeyHash(string key) => HashHelper.GetHashAsBase64String((key ?? "").ToUpperInvariant());
}
