using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>A tag activity to write: the tag combination over the interval; with an activity id, that tag activity is updated.</summary>
public sealed record TagActivityToSave(int? ActivityId, string Name, string Notes, ActivityTimeInterval Interval);

/// <summary>How new tag activities meet the tags that are there.</summary>
public enum TagMode
{
	/// <summary>Beside them.</summary>
	Add,

	/// <summary>In their place: the tags there are cut out of the intervals (trimmed, split or deleted).</summary>
	Replace,
}
