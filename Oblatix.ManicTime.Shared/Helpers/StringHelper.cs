/*
 * String extensions for comparison, splitting, trimming to length and casing.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringHelper
{
	public static bool EqualsIgnoringCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

	public static bool IsAnyOf(this string value, params string[] values) => values.Contains(value);

	public static bool IsAnyOf(this string value, IEqualityComparer<string> comparer, params string[] values) => values.Contains(value, comparer);

	/// <summary>
	/// Splits at the last separator, so "a.b.c" with "." gives "a.b" and "c". Without a separator,
	/// the whole string is first and the second item is null.
	/// </summary>
	public static Tuple<string, string> SplitLast(this string value, string separator)
	{
		var index = value.LastIndexOf(separator, StringComparison.Ordinal);
		return index < 0
			? Tuple.Create(value, (string)null)
			: Tuple.Create(value.Substring(0, index), value.Substring(index + separator.Length));
	}

	public static string NullIfEmpty(this string value) => string.IsNullOrEmpty(value) ? null : value;

	/// <summary>
	/// Strings already at or under the length come back unchanged.
	/// </summary>
	public static string Left(this string value, int length) => value.Length <= length ? value : value.Substring(0, length);

	/// <summary>
	/// Lowers only the first character, so "HTMLText" becomes "hTMLText".
	/// </summary>
	public static string ToCamelCase(this string value) =>
		string.IsNullOrEmpty(value) || char.IsLower(value[0]) ? value : char.ToLowerInvariant(value[0]) + value.Substring(1);

	public static string ToHexString(this byte[] value) => Convert.ToHexString(value).ToLowerInvariant();

	/// <summary>
	/// Each of \r\n, \n and \r counts as one break. \r\n is listed first so that it is not split
	/// into two breaks.
	/// </summary>
	public static string[] SplitIntoLines(this string value, StringSplitOptions options) => value.Split(new[] { "\r\n", "\n", "\r" }, options);
}
