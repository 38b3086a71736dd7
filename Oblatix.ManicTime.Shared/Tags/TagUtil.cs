namespace Oblatix.ManicTime.Shared.Tags;

/// <summary>A tag combination is single tags joined by commas: "Project A, Client B".</summary>
public static class TagUtil
{
	public const char TagSeparator = ',';

	/// <summary>The combination's single tags, trimmed; a tag repeated in another casing is kept once, in its first casing.</summary>
	public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination) =>
		(tagCombination ?? "").Split(TagSeparator).Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

	/// <summary>A label (such as the billable one) is a single tag that starts with this.</summary>
	public const char LabelPrefix = ':';

	/// <summary>The single tags that are not labels, in their order.</summary>
	public static string[] GetDisplayNameWithoutLabels(string[] tags) => tags.Where(a => !a.StartsWith(LabelPrefix)).ToArray();

	/// <summary>A single tag is not blank and holds no separator and no control character (such as a line break).</summary>
	public static bool IsValidTag(string tag) => !string.IsNullOrWhiteSpace(tag) && !tag.Any(a => a == TagSeparator || char.IsControl(a));

	/// <summary>The combination as it is shown: its single tags without the labels, joined by ", ".</summary>
	public static string GetTagCombinationDisplayName(this string tagCombination) =>
		string.Join(TagSeparator + " ", GetDisplayNameWithoutLabels((tagCombination ?? "").Split(TagSeparator).Select(a => a.Trim()).Where(a => a.Length > 0).ToArray()));

	/// <summary>A combination that a client may save: not blank, and each of its tags valid ("A,,B" and "A, " are not).</summary>
	public static bool IsValidTagCombinationStrict(string tagCombination) =>
		!string.IsNullOrWhiteSpace(tagCombination) && tagCombination.Split(TagSeparator).All(a => IsValidTag(a.Trim()));

	/// <summary>The single tags as one combination: "Client A, Design".</summary>
	public static string GetDisplayKey(IEnumerable<string> tags) => string.Join(TagSeparator + " ", tags);

	/// <summary>The combination's own color, else that of its first group that does not skip its color; hex without '#' (gray when none).</summary>
	public static string GetColor<T>(string color, T[] groups, Func<T, string> getColor, Func<T, bool> skipColor) =>
		(!string.IsNullOrEmpty(color) ? color : groups.Where(a => !skipColor(a)).Select(getColor).FirstOrDefault(a => !string.IsNullOrEmpty(a)) ?? "A0A0A0").TrimStart('#');
}
