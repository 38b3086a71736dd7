namespace Oblatix.ManicTime.Shared.Reporting;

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
