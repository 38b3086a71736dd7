/*
 * Case-insensitive key hash: null counts as empty, and the key is uppercased invariantly before
 * hashing.
 */
namespace Oblatix.ManicTime.Shared.Reporting;

public static class ReportHelper
{
	public static string CreateKeyHash(string key) => HashHelper.GetHashAsBase64String((key ?? "").ToUpperInvariant());
}
