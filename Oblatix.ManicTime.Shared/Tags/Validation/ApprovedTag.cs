/*
 * Holds the distinct tags of a combination that passes strict validation. Parse returns null for a
 * blank or invalid combination.
 */
namespace Oblatix.ManicTime.Shared.Tags.Validation;

public class ApprovedTag
{
	private ApprovedTag(string[] tags)
	{
		Tags = tags;
	}

	public string[] Tags { get; }

	public static ApprovedTag Parse(string tagCombination) =>
		TagUtil.IsValidTagCombinationStrict(tagCombination) ? new ApprovedTag(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination)) : null;
}
