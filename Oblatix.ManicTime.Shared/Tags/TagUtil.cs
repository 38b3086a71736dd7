/*
 * Splits, checks and reformats comma-separated tag combinations, where tags that start with the
 * label prefix are left out of display names.
 */
namespace Oblatix.ManicTime.Shared.Tags;

public static class TagUtil
{
	public const char TagSeparator = ',';

	/// <summary>
	/// Trims each piece and drops duplicates that differ only in case, keeping the first casing
	/// seen. Empty pieces are kept, so "a,,A" gives ["a", ""].
	/// </summary>
	public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination) =>
		(tagCombination ?? "").Split(TagSeparator).Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

	public const char LabelPrefix = ':';

	public static string[] GetDisplayNameWithoutLabels(string[] tags) => tags.Where(a => !a.StartsWith(LabelPrefix)).ToArray();

	public static bool IsValidTag(string tag) => !string.IsNullOrWhiteSpace(tag) && !tag.Any(a => a == TagSeparator || char.IsControl(a));

	/// <summary>
	/// Unlike the splitter above, this drops empty pieces and keeps duplicates. For example, " a,
	/// :billable,b" becomes "a, b".
	/// </summary>
	public static string GetTagCombinationDisplayName(this string tagCombination) =>
		string.Join(TagSeparator + " ", GetDisplayNameWithoutLabels((tagCombination ?? "").Split(TagSeparator).Select(a => a.Trim()).Where(a => a.Length > 0).ToArray()));

	public static bool IsValidTagCombinationStrict(string tagCombination) =>
		!string.IsNullOrWhiteSpace(tagCombination) && tagCombination.Split(TagSeparator).All(a => IsValidTag(a.Trim()));

	public static string GetDisplayKey(IEnumerable<string> tags) => string.Join(TagSeparator + " ", tags);

	public static string GetTagCombinationDisplayKeyFromName(string name) => GetDisplayKey(GetAllSingleTagsInSingleCasingFromTagCombination(name));

	/// <summary>
	/// An explicit color is used when given. Otherwise it takes the first non-empty color of a
	/// group that is not skipped, and then the fixed fallback. Any leading '#' is stripped.
	/// </summary>
	public static string GetColor<T>(string color, T[] groups, Func<T, string> getColor, Func<T, bool> skipColor) =>
		(!string.IsNullOrEmpty(color) ? color : groups.Where(a => !skipColor(a)).Select(getColor).FirstOrDefault(a => !string.IsNullOrEmpty(a)) ?? "A0A0A0").TrimStart('#');
}
