using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Shared.TimeSheet;

public class TimeSheetActivity
{
	public DateTimeOffset StartTime { get; init; }

	public DateTimeOffset EndTime { get; init; }

	/// <summary>
	/// Defaults to an empty array, not null.
	/// </summary>
	public string[] Tags { get; init; } = Array.Empty<string>();

	public string Notes { get; init; }

	public string User { get; init; }

	public string Device { get; init; }

	public string TagCombination => TagUtil.GetDisplayKey(Tags);
}
