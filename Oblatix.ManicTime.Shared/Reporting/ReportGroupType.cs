namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>
/// The kinds of group that reports count time for. The first ones are numbered as their time tables
/// (<see cref="ActivityReport.Sql.ActivityReportTables.GroupTimeTableNames"/>: Tag's are the TagList tables).
/// </summary>
public enum ReportGroupType : byte
{
	Application = 0,
	Title = 1,
	Website = 2,
	Firm = 3,
	Tag = 4,
	Category = 5,
	TimesheetExport = 6,
	FirmsAndTags = 7,
	// Computer usage (active and away), for active time only: it has no time tables.
	ComputerUsage = 8,
}
