namespace Oblatix.ManicTime.Shared.Tags.Validation;

/// <summary>A used tag combination (its single tags) with its notes, and the change that last used it.</summary>
public class TagCombinationWithTimestamp
{
	public TagCombinationWithTimestamp(string[] tags, string notes, int updatedTimestamp)
	{
		Tags = tags;
		Notes = notes;
		UpdatedTimestamp = updatedTimestamp;
	}

	public string[] Tags { get; }

	public string Notes { get; }

	public int UpdatedTimestamp { get; }
}
