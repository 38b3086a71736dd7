/*
 * Result shapes for the active time report. Each group holds its per-day summaries, averages over
 * those days and its earliest known activity; the nullable values stay null when no day or
 * activity was found.
 */
namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

public class GetActiveTimeGroup
{
	public string GroupId { get; init; }

	public string GroupName { get; init; }

	public TimeSpan? ActiveAverageStartTime { get; init; }

	public TimeSpan? ActiveAverageEndTime { get; init; }

	public GetActiveTimeDay[] ActiveDays { get; init; }

	public DateTime? FirstActivityTime { get; init; }
}

public class GetActiveTimeDay
{
	public Date Day { get; init; }

	/// <summary>
	/// Offset from the day's midnight, averaged over the users active that day.
	/// </summary>
	public TimeSpan ActiveAverageStartTime { get; init; }

	public TimeSpan ActiveAverageEndTime { get; init; }

	public TimeSpan ActiveTotalTime { get; init; }

	public TimeSpan AwayTotalTime { get; init; }

	public int AwayCount { get; init; }

	public int[] UserIds { get; init; }
}

public sealed record GetActiveTimeQuery(Date From, Date To, int DayStartShift, DayOfWeek[] DaysOfWeek, int[] HoursOfDay, GetActiveTimeQueryGroup[] Groups);

public sealed record GetActiveTimeQueryGroup(string GroupId, string GroupName, (int ReportId, int UserId)[] Reports);
