/*
 * Plain data holders for report groups, group lists and folders, whose properties mirror the Group
 * and GroupList table columns. A group list points at its member groups through GroupIds, which
 * starts as an empty array, so it can be enumerated without a null check.
 */
using Oblatix.ManicTime.Shared.Tags.Labels;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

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

	/// <summary>
	/// Computed from Key through TagLabels.IsLabel on every read and never stored.
	/// </summary>
	public bool SkipColor => TagLabels.IsLabel(Key);

	public int CurrentChangeSequence { get; set; }

	public string Other { get; set; }
}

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

public class ReportFolder
{
	public int FolderId { get; set; }

	public string SourceId { get; set; }

	public string Values { get; set; }
}
