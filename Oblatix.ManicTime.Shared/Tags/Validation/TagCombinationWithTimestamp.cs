namespace Oblatix.ManicTime.Shared.Tags.Validation;

/// <summary>
/// Holds the given array itself, with no copy or check.
/// </summary>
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
