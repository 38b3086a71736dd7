namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>An activity of a report (a row of the Activity table): its id is the sequence of the change that created it.</summary>
public class ActivityReportActivity
{
	public int ReportId { get; set; }

	public string TimelinePublishKey { get; set; }

	public int ActivityId { get; set; }

	public string Name { get; set; }

	public int? GroupId { get; set; }

	public int? CommonGroupId { get; set; }

	public int? GroupListId { get; set; }

	public int? CommonGroupListId { get; set; }

	public bool? IsActive { get; set; }

	public bool? IsBillable { get; set; }

	/// <summary>The local time with its offset from UTC.</summary>
	public DateTimeOffset StartTime { get; set; }

	public DateTimeOffset EndTime { get; set; }

	public string Notes { get; set; }

	public int? RelatedActivityId { get; set; }

	/// <summary>The client's id of the activity (timelines that v2 clients upload), else null.</summary>
	public string SourceId { get; set; }

	public int CurrentChangeSequence { get; set; }

	public int CurrentChangeRandomValue { get; set; }

	/// <summary>The activity's other values as the change gave them (a JSON object), or null.</summary>
	public string Other { get; set; }
}
