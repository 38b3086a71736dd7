namespace Oblatix.ManicTime.Shared.Tags;

/// <summary>A tag combination is single tags joined by commas: "Project A, Client B".</summary>
public static class TagUtil
{
	public const char TagSeparator = ',';

	/// <summary>The combination's single tags, trimmed; a tag repeated in another casing is kept once, in its first casing.</summary>
	public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination) =>
		(tagCombination ?? "").Split(TagSeparator).Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

	/// <summary>A single tag is not blank and holds no separator and no control character (such as a line break).</summary>
	public static bool IsValidTag(string tag) => !string.IsNullOrWhiteSpace(tag) && !tag.Any(a => a == TagSeparator || char.IsControl(a));
}
