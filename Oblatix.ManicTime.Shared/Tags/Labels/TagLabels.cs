/*
 * Recognizes label tags by their leading label prefix, and finds the billable label in a
 * comma-separated tag combination, ignoring case.
 */
namespace Oblatix.ManicTime.Shared.Tags.Labels;

public static class TagLabels
{
	public const string Billable = ":billable";

	public static bool IsLabel(string tag) => tag?.StartsWith(TagUtil.LabelPrefix) == true;

	public static bool IsBillable(this string tagCombination) =>
		TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination).Contains(Billable, StringComparer.OrdinalIgnoreCase);
}
