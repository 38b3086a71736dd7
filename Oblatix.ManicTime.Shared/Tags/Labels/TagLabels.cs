namespace Oblatix.ManicTime.Shared.Tags.Labels;

/// <summary>Labels are single tags that start with <see cref="TagUtil.LabelPrefix"/>; the billable one marks billable time.</summary>
public static class TagLabels
{
	public const string Billable = ":billable";

	/// <summary>Whether one of the combination's single tags is the billable label.</summary>
	public static bool IsBillable(this string tagCombination) =>
		(tagCombination ?? "").Split(TagUtil.TagSeparator).Any(a => a.Trim().Equals(Billable, StringComparison.OrdinalIgnoreCase));
}
