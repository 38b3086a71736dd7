/*
 * Builds table schemas for the activity report store; every table name is the caller's prefix plus
 * a fixed suffix, so one prefix yields a whole family of tables. The activity, group and group
 * list tables carry ReportId, so rows of many reports share one table, while the common group
 * tables have no ReportId. Time tables come in two kinds: per-activity hour rows, and
 * per-group-type totals whose name and columns depend on the time grouping rule.
 */
using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql;

public static class ActivityReportTables
{
	/// <summary>
	/// The index is the report group type byte: positions 0 to 4 line up with Application, Title,
	/// Website, Firm and Tag. Reordering the list therefore renames tables, and types 5 and above
	/// get no group time table.
	/// </summary>
	public static readonly IReadOnlyList<string> GroupTimeTableNames = new[] { "Application", "Title", "Website", "Firm", "TagList" };

	public static DbTable ActivityTable(string prefix) => DbTable.Create(prefix + "Activity",
		DbColumn.Create<int>("ReportId"),
		DbColumn.Create<int>("ActivityId"),
		DbColumn.Create<string>("Name"),
		DbColumn.Create<int?>("GroupId"),
		DbColumn.Create<int?>("CommonGroupId"),
		DbColumn.Create<int?>("GroupListId"),
		DbColumn.Create<int?>("CommonGroupListId"),
		DbColumn.Create<bool?>("IsActive"),
		DbColumn.Create<bool?>("IsBillable"),
		DbColumn.Create<DateTime>("StartLocalTime"),
		DbColumn.Create<DateTime>("StartUtcTime"),
		DbColumn.Create<DateTime>("EndLocalTime"),
		DbColumn.Create<DateTime>("EndUtcTime"),
		DbColumn.Create<string>("Notes"),
		DbColumn.Create<int?>("RelatedActivityId"),
		DbColumn.Create<string>("SourceId"),
		DbColumn.Create<int>("CurrentChangeSequence"),
		DbColumn.Create<int>("CurrentChangeRandomValue"),
		DbColumn.Create<string>("Other"));

	/// <summary>
	/// Yields ReportId followed by three columns for each of Start, End, ActiveStart and ActiveEnd,
	/// 13 columns in all, for example StartActivityId, StartLocalTime and StartUtcTime.
	/// </summary>
	public static DbTable TimelineSummaryTable(string prefix) => DbTable.Create(prefix + "TimelineSummary",
		new[] { DbColumn.Create<int>("ReportId") }
			.Concat(new[] { "Start", "End", "ActiveStart", "ActiveEnd" }.SelectMany(a => new[]
			{
				DbColumn.Create<int?>(a + "ActivityId"),
				DbColumn.Create<DateTime?>(a + "LocalTime"),
				DbColumn.Create<DateTime?>(a + "UtcTime"),
			}))
			.ToArray());

	public static DbTable CommonGroupTable(string prefix) => DbTable.Create(prefix + "CommonGroup",
		DbColumn.Create<byte>("ReportGroupType"),
		DbColumn.Create<string>("KeyHash"),
		DbColumn.Create<string>("GroupType"),
		DbColumn.Create<string>("Key"),
		DbColumn.Create<string>("Name"),
		DbColumn.Create<string>("Color"),
		DbColumn.Create<byte[]>("Icon16"),
		DbColumn.Create<byte[]>("Icon32"),
		DbColumn.Create<bool?>("IsBillable"),
		DbColumn.Create<string>("UpperKey"));

	public static DbTable CommonGroupListTable(string prefix) => DbTable.Create(prefix + "CommonGroupList",
		DbColumn.Create<byte>("ReportGroupType"),
		DbColumn.Create<string>("KeyHash"),
		DbColumn.Create<string>("Key"),
		DbColumn.Create<string>("Name"),
		DbColumn.Create<string>("Color"),
		DbColumn.Create<bool?>("IsBillable"),
		DbColumn.Create<string>("UpperKey"));

	public static DbTable GroupTable(string prefix) => DbTable.Create(prefix + "Group",
		DbColumn.Create<int>("ReportId"),
		DbColumn.Create<int>("GroupId"),
		DbColumn.Create<int?>("CommonId"),
		DbColumn.Create<byte>("ReportGroupType"),
		DbColumn.Create<string>("KeyHash"),
		DbColumn.Create<string>("GroupType"),
		DbColumn.Create<string>("Key"),
		DbColumn.Create<string>("Name"),
		DbColumn.Create<string>("Color"),
		DbColumn.Create<byte[]>("Icon16"),
		DbColumn.Create<byte[]>("Icon32"),
		DbColumn.Create<bool?>("IsBillable"),
		DbColumn.Create<int>("CurrentChangeSequence"),
		DbColumn.Create<string>("SourceId"),
		DbColumn.Create<string>("Other"));

	/// <summary>
	/// GroupIds is stored here as one string column, while ReportGroupList holds it as an int
	/// array.
	/// </summary>
	public static DbTable GroupListTable(string prefix) => DbTable.Create(prefix + "GroupList",
		DbColumn.Create<int>("ReportId"),
		DbColumn.Create<int>("GroupListId"),
		DbColumn.Create<int?>("CommonId"),
		DbColumn.Create<byte>("ReportGroupType"),
		DbColumn.Create<string>("KeyHash"),
		DbColumn.Create<string>("Key"),
		DbColumn.Create<string>("Name"),
		DbColumn.Create<string>("Color"),
		DbColumn.Create<bool?>("IsBillable"),
		DbColumn.Create<int>("CurrentChangeSequence"),
		DbColumn.Create<string>("SourceId"),
		DbColumn.Create<string>("GroupIds"),
		DbColumn.Create<string>("Other"));

	public static DbTable ActivityTimeTable(string prefix) => DbTable.Create(GetActivityTimeTableName(prefix),
		DbColumn.Create<int>("ReportId"),
		DbColumn.Create<DateTime>("Hour"),
		DbColumn.Create<int>("ActivityId"));

	/// <summary>
	/// Kept separate so the name can be had without building the schema; prefix "R_" gives
	/// "R_ActivityByHour".
	/// </summary>
	public static string GetActivityTimeTableName(string prefix) => prefix + "ActivityByHour";

	/// <summary>
	/// Columns are ReportId and Hour, then DayOfWeek only when the rule asks for it (Year
	/// grouping), then CommonId and TotalSeconds. That makes 4 columns for Day grouping and 5 for
	/// Year.
	/// </summary>
	public static DbTable GroupTimeTable(string prefix, ActivityReportTimeTableRule timeTableRule, byte reportGroupType) => DbTable.Create(
		GetGroupTimeTableName(prefix, timeTableRule.TimeGrouping, reportGroupType),
		new[] { DbColumn.Create<int>("ReportId"), DbColumn.Create<DateTime>("Hour") }
			.Concat(timeTableRule.ContainsDayOfWeekColumn ? new[] { DbColumn.Create<int>("DayOfWeek") } : Array.Empty<DbColumn>())
			.Concat(new[] { DbColumn.Create<int>("CommonId"), DbColumn.Create<int>("TotalSeconds") })
			.ToArray());

	/// <summary>
	/// Prefix "R_", Day grouping and type 2 give "R_WebsiteByDay"; type 8 (ComputerUsage) is past
	/// the five names and throws ArgumentOutOfRangeException.
	/// </summary>
	public static string GetGroupTimeTableName(string prefix, ActivityReportTimeGrouping timeGrouping, byte reportGroupType) =>
		reportGroupType < GroupTimeTableNames.Count
			? $"{prefix}{GroupTimeTableNames[reportGroupType]}By{timeGrouping}"
			: throw new ArgumentOutOfRangeException(nameof(reportGroupType), reportGroupType, "No time tables for this report group type");
}
