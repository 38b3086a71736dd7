using Oblatix.ManicTime.Shared.Tags.Labels;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>A group of a report: its id is the sequence of the change that created it; CommonId numbers its key among all reports.</summary>
public class ReportGroup
{
	public int GroupId { get; set; }

	public string SourceId { get; set; }

	public int? CommonId { get; set; }

	public byte ReportGroupType { get; set; }

	public string KeyHash { get; set; }

	public string GroupType { get; set; }

	public string Key { get; set; }

	public string Name { get; set; }

	public string Color { get; set; }

	public byte[] Icon16 { get; set; }

	public byte[] Icon32 { get; set; }

	public bool? IsBillable { get; set; }

	/// <summary>A label (such as billable) gives a tag combination no color.</summary>
	public bool SkipColor => TagLabels.IsLabel(Key);

	public int CurrentChangeSequence { get; set; }

	/// <summary>The group's other values as the change gave them (a JSON object), or null.</summary>
	public string Other { get; set; }
}

/// <summary>A group list (a tag combination) of a report, and the groups (single tags) that it lists.</summary>
public class ReportGroupList
{
	public int GroupListId { get; set; }

	public string SourceId { get; set; }

	public int? CommonId { get; set; }

	public byte ReportGroupType { get; set; }

	public string KeyHash { get; set; }

	public string Key { get; set; }

	public string Name { get; set; }

	public string Color { get; set; }

	public bool? IsBillable { get; set; }

	public int[] GroupIds { get; set; } = Array.Empty<int>();

	public int CurrentChangeSequence { get; set; }

	public string Other { get; set; }
}

/// <summary>A folder of a timeline's groups as its latest change gave it; reports keep no folders.</summary>
public class ReportFolder
{
	public int FolderId { get; set; }

	public string SourceId { get; set; }

	/// <summary>The folder's values (a JSON object).</summary>
	public string Values { get; set; }
}
