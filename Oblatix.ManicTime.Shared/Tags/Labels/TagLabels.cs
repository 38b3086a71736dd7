namespace Oblatix.ManicTime.Shared.Tags.Labels;

/// <summary>Labels are single tags that mark a tag combination rather than name it; they start with ':'.</summary>
public static class TagLabels
{
	public const string Billable = ":billable";

	public static bool IsLabel(string tag) => tag?.StartsWith(TagUtil.LabelPrefix) == true;

	/// <summary>The combination holds the billable label.</summary>
	public static bool IsBillable(this string tagCombination) =>
		TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination).Contains(Billable, StringComparer.OrdinalIgnoreCase);
}
