namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>The time of an activity: local times with their offsets, the end after the start.</summary>
public sealed record ActivityTimeInterval(DateTimeOffset Start, DateTimeOffset End)
{
	/// <summary>Null unless the end is after the start.</summary>
	public static ActivityTimeInterval CreateValidOrNull(DateTimeOffset start, DateTimeOffset end) => end > start ? new ActivityTimeInterval(start, end) : null;
}
