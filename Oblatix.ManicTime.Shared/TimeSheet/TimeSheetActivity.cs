using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>A tag activity as a timesheet counts it: its local times, its single tags (labels left out), notes, user and device.</summary>
public class TimeSheetActivity
{
	public DateTimeOffset StartTime { get; init; }

	public DateTimeOffset EndTime { get; init; }

	public string[] Tags { get; init; } = Array.Empty<string>();

	public string Notes { get; init; }

	public string User { get; init; }

	public string Device { get; init; }

	/// <summary>The tags as one combination: "Client A, Design".</summary>
	public string TagCombination => TagUtil.GetDisplayKey(Tags);
}
