/*
 * Input for saving one tag activity, with TagMode choosing whether saving adds to or replaces
 * overlapping activities.
 */
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.Tagging;

public sealed record TagActivityToSave(int? ActivityId, string Name, string Notes, ActivityTimeInterval Interval);

public enum TagMode
{
	Add,

	Replace,
}
