/*
 * Holds a start and end pair; CreateValidOrNull returns null unless End is strictly after Start.
 */
namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

public sealed record ActivityTimeInterval(DateTimeOffset Start, DateTimeOffset End)
{
	public static ActivityTimeInterval CreateValidOrNull(DateTimeOffset start, DateTimeOffset end) => end > start ? new ActivityTimeInterval(start, end) : null;
}
