namespace Oblatix.ManicTime.Shared.Tags.Validation;

/// <summary>A tag combination of the predefined tag list, as its single tags.</summary>
public class ApprovedTag
{
	private ApprovedTag(string[] tags)
	{
		Tags = tags;
	}

	public string[] Tags { get; }

	/// <summary>Null for a line that is not a valid tag combination.</summary>
	public static ApprovedTag Parse(string tagCombination) =>
		TagUtil.IsValidTagCombinationStrict(tagCombination) ? new ApprovedTag(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination)) : null;
}
