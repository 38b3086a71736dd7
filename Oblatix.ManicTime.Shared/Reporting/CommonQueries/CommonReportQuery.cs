/*
 * Describes the timelines a common report reads, with an optional group type. ReportIds and
 * TimelineKey are derived on each read, and Owner carries no display name.
 */
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

public sealed record CommonReportQuery(ReportGroupType? GroupType, CommonReportQueryTimeline[] Timelines)
{
	public int[] ReportIds => Timelines.Select(a => a.ReportId).ToArray();
}

public sealed record CommonReportQueryTimeline(int ReportId, Timeline Timeline, string DeviceName)
{
	public string TimelineKey => Timeline.TimelineKey;

	public CommonReportUser Owner => new(Timeline.OwnerId, null);
}
