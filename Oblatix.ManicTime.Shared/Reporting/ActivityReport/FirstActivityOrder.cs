namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

public enum ActivityField
{
	StartLocalTime,
	EndLocalTime,
}

/// <summary>Which end of a timeline to read: its first activity by start time, or its last by end time.</summary>
public record FirstActivityOrder(ActivityField Field);
