namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>Which tags a report takes by their billable label; the value is the number that the web UI sends.</summary>
public enum TagLabelFilterType
{
}
