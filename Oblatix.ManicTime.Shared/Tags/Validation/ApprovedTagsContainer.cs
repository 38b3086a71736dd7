/*
 * Checks a set of tags against approved combinations, ignoring label tags and case.
 */
using Oblatix.ManicTime.Shared.Tags.Labels;

namespace Oblatix.ManicTime.Shared.Tags.Validation;

public class ApprovedTagsContainer
{
	private readonly HashSet<string>[] _approved;
	private readonly bool _allowSubsets;

	private ApprovedTagsContainer(HashSet<string>[] approved, bool allowSubsets)
	{
		_approved = approved;
		_allowSubsets = allowSubsets;
	}

	public static ApprovedTagsContainer Build(ApprovedTag[] approvedTags, bool allowSubsets) =>
		new(approvedTags.Select(a => WithoutLabels(a.Tags)).ToArray(), allowSubsets);

	public bool IsApproved(string[] tags)
	{
		var set = WithoutLabels(tags);
		// An empty approved list approves everything. With subsets allowed, ["a"] passes against
		// an approved ["a","b"]. Otherwise the sets must be equal.
		return _approved.Length == 0 || _approved.Any(a => _allowSubsets ? set.IsSubsetOf(a) : set.SetEquals(a));
	}

	private static HashSet<string> WithoutLabels(IEnumerable<string> tags) => tags.Where(a => !TagLabels.IsLabel(a)).ToHashSet(StringComparer.OrdinalIgnoreCase);
}
