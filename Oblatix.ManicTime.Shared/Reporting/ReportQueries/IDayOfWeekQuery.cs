namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>A report query that may keep only some days of the week.</summary>
public interface IDayOfWeekQuery
{
}
