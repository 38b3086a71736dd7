using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

/// <summary>What a report reads: its group type (null for several), the reports of the timelines that the caller may see and chose.</summary>
public sealed record CommonReportQuery(ReportGroupType? GroupType, CommonReportQueryTimeline[] Timelines)
{
	public int[] ReportIds => Timelines.Select(a => a.ReportId).ToArray();
}

/// <summary>A timeline of a <see cref="CommonReportQuery"/>, its report and its device's name.</summary>
public sealed record CommonReportQueryTimeline(int ReportId, Timeline Timeline, string DeviceName)
{
	public string TimelineKey => Timeline.TimelineKey;

	/// <summary>The timeline's owner (only its id: the display name is not read here).</summary>
	public CommonReportUser Owner => new(Timeline.OwnerId, null);
}
